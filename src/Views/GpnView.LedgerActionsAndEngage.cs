/*
 * Builds the Smart Route page's receipt ledger pieces: route chips, status tags, a placeholder row
 * and a detail popup. It also copies one receipt or the whole ledger to the clipboard and reports
 * the result in a status line that clears itself. It runs direct-path measurements and paints
 * them, and it drives the WireGuard install rows and the entitlement gate. Handlers share state
 * through flags such as _measuring, _installingWg, _wgInstallFailed, _forceVisible and
 * _showingRevert, and most return early when the page isn't loaded. SyncWgRows runs before
 * SyncUltraGate because the gate reads WgInstallRow's visibility.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views
{
    public partial class GpnView : UserControl, IFixedCanvasPage, IPageCleanup
    {
        /// <summary>
        /// Shared failure message for both the single-receipt copy and the whole-ledger copy when
        /// TryCopy returns false.
        /// </summary>
        private const string ClipboardBusy = "Couldn't copy: another app is holding the clipboard. Try again.";

        /// <summary>
        /// Picks one of three looks from WinReason: "direct-held" or "direct-shortest" gives
        /// "Direct held" with the arrow icon, and "blocked" gives the warn chip with the ban icon.
        /// Any other value is treated as a relay, so a RelayCity of "Paris" reads "via Paris" and a
        /// blank city reads "via relay".
        /// </summary>
        private FrameworkElement RouteChip(GpnReceipt r)
        {
            bool direct = r.WinReason == "direct-held" || r.WinReason == "direct-shortest";
            bool blocked = r.WinReason == "blocked";
            string label = direct ? "Direct held"
                : blocked ? "Blocked"
                : string.IsNullOrWhiteSpace(r.RelayCity) ? "via relay" : "via " + r.RelayCity;

            var chip = new ContentControl { Style = (Style)FindResource(blocked ? "DsChipWarn" : "DsChip") };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = new Icon
            {
                Size = 12,
                Data = (Geometry)FindResource(direct ? "GpnIcoArrow" : blocked ? "GpnIcoBan" : "GpnIcoRelay"),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Blocked chips skip Ink, so the icon and text keep whatever colouring the DsChipWarn
            // style gives them.
            if (!blocked)
                Ink(icon, Fg, "TextDimBrush");
            row.Children.Add(icon);

            // Long relay names are capped at 120 px and cut with an ellipsis so the chip keeps a
            // fixed footprint in the row.
            var text = new TextBlock
            {
                Text = label,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                MaxWidth = 120,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (!blocked)
                Ink(text, Fg, direct ? "TextBrush" : "TextBrightBrush");
            row.Children.Add(text);

            chip.Content = row;
            return chip;
        }

        /// <summary>
        /// The checks run in a fixed order: unconfirmed connect-first, then losing checks, then
        /// behind checks, then EndReason. A receipt with LosingChecks 2 and EndReason
        /// "auto-reverted" is tagged "Held losing", not "Reverted". Returns null when nothing
        /// applies, so no tag is shown.
        /// </summary>
        private FrameworkElement? ReceiptTag(GpnReceipt r)
        {
            string word, tip;
            bool warn;
            if (r.ConnectFirst && !r.ConnectFirstConfirmed)
            {
                word = "Est.";
                warn = false;
                tip = "Connect-first: engaged before the match against your game's server ranges. The ms shown were measured vs your last-known server (estimated), not yet confirmed against the live match server.";
            }
            else if (r.LosingChecks > 0)
            {
                word = "Held losing";
                warn = true;
                tip = $"{r.LosingChecks} quality check(s) measured below the hold margin while the session lock held the route (no mid-match switches).";
            }
            else if (r.BehindChecks > 0 && !r.IsWin)
            {
                word = "Behind";
                warn = true;
                tip = $"{r.BehindChecks} live check(s) measured your direct path ahead of this relay — but inside the margin, so the route was kept rather than flapping mid-session.";
            }
            else
            {
                switch (r.EndReason)
                {
                    case "auto-reverted":
                        word = "Reverted";
                        warn = true;
                        tip = "The health monitor took this route down when it stopped helping.";
                        break;
                    case "reverted-at-break":
                        word = "At break";
                        warn = true;
                        tip = "Reverted at the match break — Smart Route never switches mid-match.";
                        break;
                    case "match-ended":
                        word = "Match ended";
                        warn = false;
                        tip = "The match this route served is over — not a failure.";
                        break;
                    case "re-routed":
                        word = "Re-routed";
                        warn = false;
                        tip = "Swapped to a better relay at the match break — an upgrade, not a failure.";
                        break;
                    // Any other EndReason, including an empty one, produces no tag.
                    default:
                        return null;
                }
            }

            var tag = new ContentControl
            {
                Style = (Style)FindResource(warn ? "DsChipWarn" : "DsChip"),
                Content = new TextBlock { Text = word, FontSize = 12, FontWeight = FontWeights.Medium },
                ToolTip = tip
            };
            // Warn tags take their colours from DsChipWarn. Neutral tags are dimmed instead.
            if (!warn)
                Ink(tag, Fg, "TextDimBrush");
            return tag;
        }

        /// <summary>
        /// Placeholder ledger row with a top divider and muted italic text, telling the user that
        /// entries appear once a session is measured.
        /// </summary>
        private Border SpecimenRow()
        {
            return Ink(new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 0),
                Margin = new Thickness(8, 0, 8, 0),
                Padding = new Thickness(0, 14, 0, 14),
                Child = Ink(new TextBlock
                {
                    Text = "Your first entry writes itself when Smart Route measures a session.",
                    FontSize = 12,
                    FontStyle = FontStyles.Italic,
                    TextWrapping = TextWrapping.Wrap
                }, Fg, "TextMutedBrush")
            }, Border.BorderBrushProperty, "DividerBrush");
        }

        /// <summary>
        /// The clicked row carries its receipt in Tag. The handler fills the popup's title, time,
        /// reason and notes, then passes the same receipt on to the copy and save buttons.
        /// </summary>
        private void LedgerRow_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
                return;
            if ((sender as FrameworkElement)?.Tag is not GpnReceipt receipt)
                return;

            var sentence = ReceiptSentence(receipt);
            DateTime local = receipt.WhenUtc.ToLocalTime();
            // Reference equality with the service's ActiveReceipt marks the in-progress session,
            // which shows "now" instead of a clock time.
            bool live = ReferenceEquals(receipt, MainWindow.Gpn?.ActiveReceipt);

            // The title falls back from Game to RelayCity, and to "Session" when the city is an
            // empty string.
            ReceiptPopupTitle.Text = string.IsNullOrWhiteSpace(receipt.Game)
                ? (receipt.RelayCity == "" ? "Session" : receipt.RelayCity)
                : receipt.Game;
            // Receipts from today show only "HH:mm". Older ones add the abbreviated month and day
            // in front of the time.
            ReceiptPopupWhen.Text = live
                ? "now"
                : local.Date == DateTime.Now.Date ? local.ToString("HH:mm") : local.ToString("MMM d HH:mm");
            ReceiptPopupReason.Text = sentence.Item1;

            // Cleared first so reopening the popup for another receipt doesn't stack the previous
            // receipt's notes.
            ReceiptPopupNotes.Children.Clear();
            var facts = new TextBlock
            {
                Text = ReceiptFacts(receipt),
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.None,
                Margin = new Thickness(0, 6, 0, 0)
            };
            facts.SetResourceReference(FrameworkElement.StyleProperty, "DsSmall");
            ReceiptPopupNotes.Children.Add(facts);

            // The exporter's note lines, minus the "re-checked " and "latest live check" lines,
            // followed by the pairing caveat. A null caveat becomes "" and is dropped by the final
            // filter, along with any other empty line.
            IEnumerable<string> notes = ReceiptExporter.NoteLines(receipt)
                .Where(n => !n.StartsWith("re-checked ", StringComparison.Ordinal)
                         && !n.StartsWith("latest live check", StringComparison.Ordinal))
                .Append(ReceiptExporter.PairingCaveat(receipt) ?? "")
                .Where(x => !string.IsNullOrEmpty(x));
            foreach (string note in notes)
            {
                var line = new TextBlock
                {
                    Text = note,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.None,
                    Margin = new Thickness(0, 6, 0, 0)
                };
                line.SetResourceReference(FrameworkElement.StyleProperty, "DsMuted");
                ReceiptPopupNotes.Children.Add(line);
            }

            // Both buttons read the receipt back from Tag in their click handlers.
            ReceiptCopyBtn.Tag = receipt;
            ReceiptSaveBtn.Tag = receipt;
            ReceiptPopup.IsOpen = true;
        }

        /// <summary>
        /// Joins the held phrase, the end-state sentence and an optional loss note with " · ",
        /// skips empty parts, and upper-cases the first character. The loss note needs a win not
        /// classed "loss", a non-negative RelayedLoss and a DirectLoss strictly greater. DirectLoss
        /// 3.4 with RelayedLoss 0 gives "loss cut 3% → 0%". If every part is empty, the result is
        /// "".
        /// </summary>
        internal static string ReceiptFacts(GpnReceipt r)
        {
            var parts = new List<string>();
            string held = ReceiptExporter.HeldPhrase(r);
            if (held.Length > 0)
                parts.Add(held);
            parts.Add(ReceiptExporter.EndStateSentence(r));
            if (r.IsWin && r.WinReason != "loss" && r.RelayedLoss >= 0 && r.DirectLoss > r.RelayedLoss)
                parts.Add($"loss cut {r.DirectLoss:F0}% → {r.RelayedLoss:F0}%");

            string joined = string.Join(" · ", parts.Where(p => !string.IsNullOrEmpty(p)));
            // An empty join is returned as is, because indexing joined[0] would throw.
            if (joined.Length <= 0)
                return joined;
            return char.ToUpperInvariant(joined[0]) + joined.Substring(1);
        }

        /// <summary>
        /// Passes copy=true so the text stays on the clipboard after the app exits. Any exception,
        /// such as another process holding the clipboard open, turns into false.
        /// </summary>
        private static bool TryCopy(string text)
        {
            try
            {
                Clipboard.SetDataObject(text, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void ReceiptCopy_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
                return;
            if ((sender as FrameworkElement)?.Tag is not GpnReceipt receipt)
                return;
            // The popup closes before copying, so the status line underneath is visible when the
            // result is reported.
            ReceiptPopup.IsOpen = false;
            SetExportStatus(TryCopy(ReceiptExporter.BuildText(receipt, MainWindow.VERSION, DateTime.UtcNow))
                ? "Receipt copied — paste it anywhere."
                : ClipboardBusy);
        }

        /// <summary>
        /// The count adds the in-progress receipt to the finished ones. Four receipts plus an
        /// active one reports "Copied 5 receipts", and exactly one drops the "s". A missing service
        /// counts as an empty ledger.
        /// </summary>
        private void CopyLedger_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
                return;
            GpnService? gpn = MainWindow.Gpn;
            IReadOnlyList<GpnReceipt> receipts = gpn?.Receipts ?? Array.Empty<GpnReceipt>();
            GpnReceipt? active = gpn?.ActiveReceipt;
            int count = receipts.Count + (active != null ? 1 : 0);
            if (count == 0)
            {
                SetExportStatus("Nothing to copy yet — your first entry writes itself when Smart Route measures a session.");
                return;
            }
            string status = TryCopy(ReceiptExporter.BuildLedgerText(receipts, active, MainWindow.VERSION, DateTime.UtcNow))
                ? $"Copied {count} receipt{(count == 1 ? "" : "s")} — wins, direct holds and reverts alike."
                : ClipboardBusy;
            SetExportStatus(status);
        }

        /// <summary>
        /// The status text and LedgerNote take turns: a non-empty message shows the status and
        /// hides the note, while an empty message does the reverse and stops the timer. The early
        /// return guards against a call before the XAML-named element is assigned.
        /// </summary>
        private void SetExportStatus(string msg)
        {
            if (ExportStatus == null)
                return;
            bool shown = !string.IsNullOrEmpty(msg);
            ExportStatus.Text = msg;
            ExportStatus.ToolTip = shown ? msg : null;
            ExportStatus.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            LedgerNote.Visibility = shown ? Visibility.Collapsed : Visibility.Visible;
            if (!shown)
            {
                _exportStatusTimer?.Stop();
                return;
            }
            if (_exportStatusTimer == null)
            {
                // The timer is created once, on first use, and reused for every later message.
                _exportStatusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
                // The tick stops the timer so it fires once per message, then restores the note.
                _exportStatusTimer.Tick += (_, __) =>
                {
                    _exportStatusTimer?.Stop();
                    if (ExportStatus != null)
                    {
                        ExportStatus.Text = "";
                        ExportStatus.Visibility = Visibility.Collapsed;
                    }
                    if (LedgerNote != null)
                        LedgerNote.Visibility = Visibility.Visible;
                };
            }
            // Stop followed by Start restarts the 8-second countdown, so each new message stays up
            // for the full interval.
            _exportStatusTimer.Stop();
            _exportStatusTimer.Start();
        }

        /// <summary>
        /// Clicks are ignored while a measurement is running. The current game's server is
        /// preferred over service detection, and if neither finds a server nothing happens. The
        /// task is fire-and-forget because DoMeasureAsync catches its own exceptions.
        /// </summary>
        private void Measure_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _measuring)
                return;
            _showingRevert = false;
            DetectedServer? server = ServerForCurrentGame() ?? MainWindow.Gpn?.DetectServer();
            if (server != null)
                _ = DoMeasureAsync(server);
        }

        /// <summary>
        /// _measuring is set for the whole call, so an overlapping request is dropped rather than
        /// queued. _measuredIp records which server the reading belongs to.
        /// </summary>
        private async Task DoMeasureAsync(DetectedServer server)
        {
            GpnService? gpn = MainWindow.Gpn;
            if (gpn == null || _measuring)
                return;
            _measuring = true;
            _measuredIp = server.Ip;
            try
            {
                // Captured before the await, so the painting branch reflects the engagement state
                // at the moment measuring began.
                bool engagedNow = gpn.IsEngaged;
                // The "…" placeholder appears only when no result or route is on screen, so a
                // shown reading isn't blanked.
                if (!_showingResult && !engagedNow)
                {
                    SetDirectReading("…", "TextDimBrush");
                    SubDirect.Text = "measuring";
                }
                LatencyStats s = await gpn.MeasureDirectAsync(server);
                // If the page was unloaded during the probe, the result is discarded.
                if (!IsLoaded)
                    return;
                // Queued on the UI dispatcher. NoteDirectForRegionWatch gets the sample even when
                // the display below is left unchanged.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    NoteDirectForRegionWatch(server, s);
                    if (_showingResult && !engagedNow)
                        return;
                    // While routed, the direct path is measured outside the route: the median is
                    // shown, p95 goes in the tooltip, and the delta pill resets. Vitals and the
                    // method chip are left as they are.
                    if (engagedNow)
                    {
                        SetDirectReading(s.Reachable ? $"{s.MedianMs:F0}" : "—", s.Reachable ? "TextBrush" : "TextMutedBrush");
                        SubDirect.Text = s.Reachable ? "measured outside the route" : "no reply outside the route";
                        SubDirect.ToolTip = s.Reachable ? $"p95 {s.P95Ms:F0} ms · your direct path, measured outside the route" : null;
                        ResetDeltaPill();
                        return;
                    }
                    // With no reply, the reading shows a dash, the vitals clear, and the method
                    // chip hides.
                    if (!s.Reachable)
                    {
                        SetDirectReading("—", "TextMutedBrush");
                        SubDirect.Text = "no reply to probes";
                        SubDirect.ToolTip = null;
                        ClearVitals();
                        MethodChip.Visibility = Visibility.Collapsed;
                        return;
                    }
                    SetDirectReading($"{s.MedianMs:F0}", "TextBrush");
                    SubDirect.Text = "your ISP's route";
                    SubDirect.ToolTip = null;
                    MethodChipText.Text = s.MethodLabel;
                    // The method chip is only shown when the probe fell back to the "TCP" label.
                    MethodChip.Visibility = s.MethodLabel == "TCP" ? Visibility.Visible : Visibility.Collapsed;
                    PaintVitals(s);
                }));
            }
            catch
            {
            }
            finally
            {
                // Cleared on success, failure or early return alike, so the next click can measure
                // again.
                _measuring = false;
            }
        }

        /// <summary>
        /// The installer row replaces the engage row only while an install is running or after one
        /// failed, and only when WireGuard is missing and engaging is allowed. Missing, allowed,
        /// not installing and not failed gives false.
        /// </summary>
        internal static bool WgInstallerRowShown(bool wgInstalled, bool canEngage, bool installing, bool failed)
        {
            return !wgInstalled && canEngage && (installing || failed);
        }

        internal static bool WgNoteShown(bool wgInstalled, bool canEngage)
        {
            // The note row shows whenever WireGuard is missing and engaging is allowed, whether or
            // not an install has been tried.
            return !wgInstalled && canEngage;
        }

        internal static bool WgInstallAllowed(bool canEngage, bool countryUnavailable)
        {
            return canEngage && !countryUnavailable;
        }

        private static bool WgInstallAllowedFor(GpnService? gpn)
        {
            // A missing service never allows an install.
            return gpn != null && WgInstallAllowed(gpn.CanEngage, gpn.CountryUnavailable);
        }

        /// <summary>
        /// Each pair is mutually exclusive: installer row against engage row, and note row against
        /// auto row. The "allowed" value passed as canEngage already folds in country availability,
        /// so an unavailable country shows the engage and auto rows.
        /// </summary>
        private void SyncWgRows(GpnService? gpn)
        {
            bool installed = gpn?.WireGuardInstalled ?? false;
            bool allowed = WgInstallAllowedFor(gpn);
            bool installerShown = WgInstallerRowShown(installed, allowed, _installingWg, _wgInstallFailed);
            SetVis(WgInstallRow, installerShown);
            SetVis(EngageRow, !installerShown);
            bool noteShown = WgNoteShown(installed, allowed);
            SetVis(WgNoteRow, noteShown);
            SetVis(AutoRow, !noteShown);
        }

        private async void InstallWg_Click(object sender, RoutedEventArgs e)
        {
            // Refuses while an install or an engage is already in progress.
            if (!IsLoaded || _installingWg || _engaging)
                return;
            GpnService? gpn = MainWindow.Gpn;
            if (gpn == null || !WgInstallAllowedFor(gpn))
                return;
            await InstallWireGuardWithProgressAsync(gpn);
        }

        /// <summary>
        /// Sets _installingWg before syncing the rows, so the installer row appears as soon as the
        /// install starts. Progress messages are applied through the dispatcher. On failure the
        /// last progress text gets a manual-install hint appended. The finally block records the
        /// outcome in _wgInstallFailed, which keeps the installer row visible after a failure.
        /// </summary>
        private async Task<bool> InstallWireGuardWithProgressAsync(GpnService gpn)
        {
            _installingWg = true;
            _wgInstallFailed = false;
            InstallWgBtn.IsEnabled = false;
            InstallWgBtn.Content = "Installing…";
            SetWgProgress("Starting…");
            SyncWgRows(gpn);
            // Must follow SyncWgRows, because SyncUltraGate reads WgInstallRow's visibility to
            // decide on AutoHint.
            SyncUltraGate(gpn);
            bool ok = false;
            try
            {
                ok = await gpn.InstallWireGuardAsync(m =>
                {
                    Dispatcher.BeginInvoke(new Action(() => SetWgProgress(m)));
                });
                if (IsLoaded)
                {
                    SetWgProgress(ok
                        ? "WireGuard installed — Smart Route is ready."
                        : InstallWgProgress.Text + "  You can also install it manually (link below), then come back.");
                }
            }
            catch
            {
                ok = false;
                SetWgProgress("Install failed — try the manual download.");
            }
            finally
            {
                _installingWg = false;
                _wgInstallFailed = !ok;
                // A successful install also clears a WireGuard failure shown on the hero, along
                // with the revert flag.
                if (ok && _wgFailureOnHero)
                {
                    _wgFailureOnHero = false;
                    _showingRevert = false;
                }
                InstallWgBtn.IsEnabled = true;
                InstallWgBtn.Content = "Install WireGuard now";
                if (IsLoaded)
                {
                    SyncWgRows(gpn);
                    SyncUltraGate(gpn);
                }
            }
            return ContinueAfterWgInstall(ok, IsLoaded);
        }

        /// <summary>
        /// The caller continues only when the install succeeded and the page is still loaded.
        /// </summary>
        internal static bool ContinueAfterWgInstall(bool installed, bool pageLoaded)
        {
            return installed && pageLoaded;
        }

        private void SetWgProgress(string text)
        {
            InstallWgProgress.Text = text;
            InstallWgProgress.ToolTip = string.IsNullOrEmpty(text) ? null : text;
        }

        /// <summary>
        /// Opens the download page through shell execute, which uses the default browser. Any
        /// failure to launch is ignored.
        /// </summary>
        private void InstallWgManual_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
                return;
            try
            {
                Process.Start(new ProcessStartInfo(GpnService.WireGuardInstallUrl) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// The gate states are exclusive in priority order: country off, then paused, then gated,
        /// then force. With the country available, routing enabled and CanEngage false, only the
        /// gated strip shows, with tooltip copy from UltraGateCopy. AutoHint shows only when none
        /// of these apply and the installer row is hidden. A null IsPro counts as false.
        /// </summary>
        private void SyncUltraGate(GpnService? gpn)
        {
            if (gpn == null)
                return;
            bool countryOff = gpn.CountryUnavailable;
            bool paused = !countryOff && !gpn.GpnEnabled;
            bool gated = !countryOff && !paused && !gpn.CanEngage;
            bool force = _forceVisible && !countryOff && !paused && !gated;
            bool installerShown = WgInstallRow.Visibility == Visibility.Visible;

            if (countryOff || paused)
            {
                string word = countryOff ? "Not offered in your country" : "Routing paused from our side";
                // The text is only written when it differs from what is already shown.
                if (UltraGateText.Text != word)
                    UltraGateText.Text = word;
                UltraGateText.ToolTip = countryOff
                    ? "Smart Route isn't available in your country."
                    : "Smart Route is temporarily paused from our side. Measuring and receipts still work; routing returns automatically — no action needed.";
            }
            if (gated)
            {
                bool freeForPro = gpn.GpnFreeForPro;
                bool? isPro = MainWindow.LicMgr?.License?.IsPro;
                string copy = GpnService.UltraGateCopy(freeForPro, isPro.GetValueOrDefault());
                UltraGateStrip.ToolTip = copy;
                UltraGateBtn.ToolTip = copy;
            }
            SetVis(UltraGateText, countryOff || paused);
            SetVis(UltraGateStrip, gated);
            SetVis(ForceEngageBtn, force);
            SetVis(AutoHint, !countryOff && !paused && !gated && !force && !installerShown);
        }

        private static void SetVis(UIElement e, bool visible)
        {
            Visibility v = visible ? Visibility.Visible : Visibility.Collapsed;
            // Visibility is only written when it differs from the current value.
            if (e.Visibility != v)
                e.Visibility = v;
        }

        /// <summary>
        /// Re-syncs the gate only when the force flag actually changes.
        /// </summary>
        private void SetForceEngage(bool visible)
        {
            if (_forceVisible == visible)
                return;
            _forceVisible = visible;
            SyncUltraGate(MainWindow.Gpn);
        }

        private void UltraGate_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
                return;
            MainWindow.Instance?.NavigateTo("NavLicense");
        }

        private void GameLibrary_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
                return;
            MainWindow.Instance?.NavigateTo("NavGameLibrary");
        }

        private async void Engage_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
                return;
            GpnService? gpn = MainWindow.Gpn;
            // When routing is enabled and the country is available but the licence doesn't allow
            // engaging, the click opens the licence page instead of routing.
            if (gpn != null && gpn.GpnEnabled && !gpn.CanEngage && !gpn.CountryUnavailable)
            {
                MainWindow.Instance?.NavigateTo("NavLicense");
                return;
            }
            await RunRouteAsync(false);
        }

        private async void ForceEngage_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded)
                return;
            // Same path as Engage, but passes true and skips the licence redirect.
            await RunRouteAsync(true);
        }

        /// <summary>
        /// Country takes precedence over licence, so countryUnavailable true with canEngage true
        /// still gives Country.
        /// </summary>
        internal static EntitlementHero RouteRefusalHero(bool countryUnavailable, bool canEngage)
        {
            if (countryUnavailable)
                return EntitlementHero.Country;
            return canEngage ? EntitlementHero.None : EntitlementHero.Licence;
        }

        /// <summary>
        /// Returns true after painting a refusal hero and setting _showingRevert, and false when
        /// engaging is allowed. The licence verdict text comes from LicenceBlockVerdict, with a
        /// null IsPro treated as false.
        /// </summary>
        private bool PaintEntitlementRefusal(GpnService gpn)
        {
            switch (RouteRefusalHero(gpn.CountryUnavailable, gpn.CanEngage))
            {
                case EntitlementHero.Country:
                    SetStateWord("Direct", "TextMutedBrush");
                    HeroTitle.Text = "Not offered in your country";
                    ResetDeltaPill();
                    SetVerdict("Smart Route isn't available in your country.");
                    SetHeroHint(null);
                    _showingRevert = true;
                    return true;
                case EntitlementHero.Licence:
                    SetStateWord("Direct", "TextMutedBrush");
                    HeroTitle.Text = "Ultra — Smart Route";
                    ResetDeltaPill();
                    bool enabled = gpn.GpnEnabled;
                    bool freeForPro = gpn.GpnFreeForPro;
                    bool? isPro = MainWindow.LicMgr?.License?.IsPro;
                    SetVerdict(GpnService.LicenceBlockVerdict(enabled, freeForPro, isPro.GetValueOrDefault()));
                    SetHeroHint(null);
                    _showingRevert = true;
                    return true;
                default:
                    return false;
            }
        }
    }
}
