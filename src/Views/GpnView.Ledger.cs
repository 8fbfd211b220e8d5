/*
 * Drives the right-hand ledger, the activity trail and the health strip of this view.
 * OnHealthUpdate reacts to each health snapshot. It swaps the engage controls, repaints the revert
 * screen, or resets the pending screen when the match server changes. AddActivity prepends
 * timestamped trail rows, keeping at most eight. RenderReceipts reads the service's receipts,
 * picks the cold strip or the balance strip, builds rows through LedgerButton and LedgerRow, and
 * then calls FitReceiptRows, which reads the _ledgerTotal that RenderReceipts just set.
 * ReceiptSubline and ReceiptSentence build the row texts, and LedgerRow reuses them for the
 * exported copy.
 */
using TelneVia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using TelneVia.Models;

namespace TelneVia.Views;

public partial class GpnView
{
    /// <summary>
    /// Passing a null timeline to BeginAnimation removes the running animation from that property.
    /// Zero opacity then hides both packet markers until something animates them again.
    /// </summary>
    private void ClearPacketAnimations()
    {
        PacketAMove.BeginAnimation(TranslateTransform.XProperty, null);
        PacketAMove.BeginAnimation(TranslateTransform.YProperty, null);
        PacketBMove.BeginAnimation(TranslateTransform.XProperty, null);
        PacketBMove.BeginAnimation(TranslateTransform.YProperty, null);
        PacketA.Opacity = 0;
        PacketB.Opacity = 0;
    }

    /// <summary>
    /// Empties the gain figure and collapses its box, so no stale delta stays on screen.
    /// </summary>
    private void ResetDeltaPill()
    {
        GainVal.Text = "";
        GainBox.Visibility = Visibility.Collapsed;
    }

    // Drops the measured endpoint and the vitals; DIRECT goes back to a pending re-measure.
    private void ResetQualityToPendingDirect()
    {
        _measuredIp = null;
        ClearVitals();
        Ink(LegDirectMs, Fg, "TextBrush");
        SubDirect.Text = "re-measuring direct…";
    }

    private void OnHealthUpdate(GpnHealth h)
    {
        // Snapshots that arrive before the view is loaded are dropped.
        if (!IsLoaded) return;

        // When disengaged, the engage buttons always swap back. The revert screen is painted only
        // when the snapshot carries a status; without one, the method returns after the button
        // swap.
        if (!h.Engaged)
        {
            HealthStrip.Visibility = Visibility.Collapsed;
            DisengageBtn.Visibility = Visibility.Collapsed;
            EngageBtn.Visibility = Visibility.Visible;
            if (!string.IsNullOrEmpty(h.Status))
            {
                _showingResult = false;
                _showingRevert = true;
                _idleRelayCount = -1;      // re-paint the pending row's line once, clean
                _resultServerIp = null;
                // An unproven connect-first revert reads as a muted "Back on direct"; any other
                // revert uses the warning hue.
                SetStateWord(h.CfUnprovenRevert ? "Back on direct" : "Reverted — direct",
                    h.CfUnprovenRevert ? "TextMutedBrush" : "WarnBrush");
                HeroTitle.Text = h.CfUnprovenRevert ? "Back on your direct route" : "Reverted to direct";
                ResetDeltaPill();
                ResetQualityToPendingDirect();
                SetVerdict(h.Status);
                SetHeroHint(null);
                // Both leg readings are blanked, and the path is shown as ready with the relay out
                // of it.
                ApplyPathState(RouteState.Ready, "", "", "relay not in path");
            }
            return;
        }

        // A finished pairing stays on screen until the MATCH server changes; then the
        // pending screen is repainted before the new pair lands.
        if (_showingResult && _resultServerIp != null && h.ServerIp != "" &&
            !string.Equals(h.ServerIp, _resultServerIp, StringComparison.Ordinal))
        {
            _showingResult = false;
            _resultServerIp = null;
            _idleRelayCount = -1;       // the pending row's nearest-relay line must re-measure
            // A missing service counts as not connect-first. While connect-first is active but not
            // yet live, the baseline is withheld. Otherwise a baseline of 23.4 shows "23", and
            // zero or less shows "—".
            bool measuringLive = (MainWindow.Gpn?.ConnectFirstActive ?? false) && !h.CfLive;
            SetDirectReading(!measuringLive && h.DirectBaselineMs > 0 ? $"{h.DirectBaselineMs:F0}" : "—", "TextMutedBrush");
            SubDirect.Text = measuringLive ? "measuring against the live match server…" : "re-baselined · new match server";
            ResetDeltaPill();
            ClearVitals();
            LegAMs.Text = "";
            LegBMs.Text = "";
            if (!string.IsNullOrWhiteSpace(h.RelayCity)) MapRelay.Text = h.RelayCity;
        }

        HealthStrip.Visibility = Visibility.Visible;
        // This is an exact, case-sensitive match, so any other status string gets the warning dot
        // and warning text.
        bool healthy = h.Status == "Healthy";
        HealthState.Text = h.Status;
        Ink(HealthDot, Ellipse.FillProperty, healthy ? "SuccessBrush" : "WarnBrush");
        Ink(HealthState, Fg, healthy ? "TextBrush" : "WarnTextBrush");

        // Session traffic: rates when the service reports them, byte totals otherwise.
        if (h.RxKbps > 0 || h.TxKbps > 0)
        {
            HealthTraffic.Text = " · ▼ " + FmtKbps(h.RxKbps) + "  ▲ " + FmtKbps(h.TxKbps);
        }
        else if (h.RxBytes > 0 || h.TxBytes > 0)
        {
            HealthTraffic.Text = " · ▼ " + FmtBytes(h.RxBytes) + "  ▲ " + FmtBytes(h.TxBytes);
        }
    }

    /// <summary>
    /// 1500 gives "1.5 Mb/s" and 640 gives "640 kb/s"; the units are decimal thousands.
    /// </summary>
    private static string FmtKbps(double k) => k >= 1000 ? $"{k / 1000:F1} Mb/s" : $"{k:F0} kb/s";

    /// <summary>
    /// 250_000 gives "250 KB" and 3_400_000 gives "3.4 MB".
    /// </summary>
    private static string FmtBytes(long b) => b < 1_000_000 ? $"{b / 1000.0:F0} KB" : $"{b / 1_000_000.0:F1} MB";

    // ---------------------------------------------------------------- activity (ts + dot + text)

    // Trail row: timestamp · progress dot · message. The trail keeps the most recent 8.
    private void AddActivity(string msg, string? dotOverride = null)
    {
        if (!IsLoaded || ActivityList == null) return;
        // Matching is case-insensitive. Warning words are tested first, so a message holding both
        // "failed" and "wins" gets the warning dot. An explicit dotOverride skips all keyword
        // tests.
        string l = msg.ToLowerInvariant();
        bool naming = l.Contains("you chose this");
        string dotKey = dotOverride ?? (
            l.Contains("blocked") || l.Contains("heads-up") || l.Contains("full right now")
            || l.Contains("couldn't") || l.Contains("failed") || l.Contains("stopped")
                ? "WarnBrush"
                // game-server naming must never share the success color with a win verdict
                : !naming && (l.Contains("wins") || l.Contains("engaged") || l.Contains("authorized")
                              || l.Contains("re-routed") || l.Contains("installed"))
                    ? "SuccessBrush"
                    : "TextMutedBrush");

        // Each row is a three-column grid: a fixed 48-unit timestamp, an auto-sized dot and the
        // wrapping message.
        var row = new Grid
        {
            Margin = new Thickness(0, 0, 0, 8),
            Tag = "act"
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());

        var ts = Ink(new TextBlock
        {
            Text = DateTime.Now.ToString("HH:mm"),
            FontSize = 12.0,
            FontFamily = (FontFamily)FindResource("MonoFont"),
            VerticalAlignment = VerticalAlignment.Top
        }, Fg, "TextDimBrush");
        Grid.SetColumn(ts, 0);

        var dot = Ink(new Ellipse
        {
            Width = 6,
            Height = 6,
            Margin = new Thickness(0, 6, 8, 0),
            VerticalAlignment = VerticalAlignment.Top
        }, Ellipse.FillProperty, dotKey);
        Grid.SetColumn(dot, 1);

        var text = Ink(new TextBlock
        {
            Text = msg,
            FontSize = 12.0,
            TextWrapping = TextWrapping.Wrap
        }, Fg, "TextDimBrush");
        Grid.SetColumn(text, 2);

        row.Children.Add(ts);
        row.Children.Add(dot);
        row.Children.Add(text);

        // Inserting at index 0 puts the newest row on top. The loop then drops rows from the end,
        // so the oldest go first and the count never exceeds eight.
        ActivityList.Children.Insert(0, row);
        while (ActivityList.Children.Count > 8) ActivityList.Children.RemoveAt(ActivityList.Children.Count - 1);
        ActivityEmpty.Visibility = Visibility.Collapsed;
    }

    // ---------------------------------------------------------------- activity flyout
    private void Activity_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        ToggleFlyout(ActivityPopup, ActivityBtn, 440);
    }

    // ---------------------------------------------------------------- receipts (ledger, right column)
    // Newest first; one pending row for the match now; 50-row retention lives in the service.
    private void RenderReceipts()
    {
        if (!IsLoaded || ReceiptList == null) return;

        // A null service is treated as an empty ledger with no open receipt.
        var svc = MainWindow.Gpn;
        var all = svc?.Receipts ?? Array.Empty<GpnReceipt>();
        var open = svc?.ActiveReceipt;

        var bal = ReceiptStats.Compute(all, open);   // filtered numbers + per-category counts
        // The view is "cold" only when there are no stored receipts and no open one.
        bool cold = all.Count == 0 && open == null;
        BalFigures.Visibility = cold ? Visibility.Collapsed : Visibility.Visible;
        BalCold.Visibility = cold ? Visibility.Visible : Visibility.Collapsed;

        if (cold)
        {
            // The cold line names the live relay count and, when a real city is known, the nearest
            // one. Suppose one relay is live and no city is known: the text reads "1 relay live ·
            // watching for your game". The "NEAREST RELAY" placeholder is never printed as a city,
            // and an empty ping string drops the millisecond figure.
            int live = svc != null ? LiveRelayCount(svc.KnownRelays) : 0;
            string nearest = "";
            if (svc != null)
            {
                string? city = NearestIdleRelayCity(svc);
                if (city is not null && city != "NEAREST RELAY")
                {
                    string ms = TryIdlePing(svc, city);
                    nearest = ms != "" ? $" · nearest {city} {ms}" : $" · nearest {city}";
                }
            }
            BalCold.Text = live > 0
                ? $"{live} relay{(live == 1 ? "" : "s")} live{nearest} · watching for your game"
                : "Watching for your game";
        }
        else
        {
            PaintBalanceStrip(this, bal);
        }

        // Rows are rebuilt from scratch on every render.
        ReceiptList.Children.Clear();

        // The count includes the open receipt: 12 stored plus one open gives "13 entries". A cold
        // render stores zero, so FitReceiptRows falls back to its default note.
        int kept = all.Count + (open != null ? 1 : 0);
        _ledgerTotal = cold ? 0 : kept;
        EntriesText.Text = cold ? "no entries yet" : kept == 1 ? "1 entry" : $"{kept} entries";
        if (cold)
        {
            // Nothing measured yet: a labeled specimen row shows the shape of what will land here.
            if (PendingRow.Visibility != Visibility.Visible)
            {
                ReceiptList.Children.Add(SpecimenRow());
            }
            FitReceiptRows();
            return;
        }

        // The open receipt always leads, followed by at most ten stored rows in the service's
        // order.
        if (open != null) ReceiptList.Children.Add(LedgerButton(open, true));
        foreach (var r in all.Take(Math.Min(10, all.Count)))   // 10-row viewport; fitted up below
            ReceiptList.Children.Add(LedgerButton(r, false));
        // Rows past what the host height fits are collapsed here.
        FitReceiptRows();
    }

    /// <summary>
    /// Takes a scope so that any element holding the Bal-named cells can be painted. Every name
    /// looked up must exist in that scope, or the cast result is null and the property set fails.
    /// </summary>
    internal static void PaintBalanceStrip(FrameworkElement scope, ReceiptStats.Balance bal)
    {
        // Three figures: ping · loss · jitter. Cells are found by name so the strip can
        // be painted from any scope that holds them.
        PaintBalanceCell(scope, "Ping", ReceiptStats.PingCell(bal));
        PaintBalanceCell(scope, "Loss", ReceiptStats.LossCell(bal));
        PaintBalanceCell(scope, "Jitter", ReceiptStats.JitterCell(bal));

        // Segments are joined with " · ". Within a segment, only non-empty parts are added; the
        // count is drawn bright, the note takes its own hue when one is given, and every run
        // carries the segment's tooltip.
        var counts = (TextBlock)scope.FindName("BalCounts");
        counts.Inlines.Clear();
        var segs = ReceiptStats.CountSegments(bal);
        for (int i = 0; i < segs.Count; i++)
        {
            var seg = segs[i];
            if (i > 0) counts.Inlines.Add(new Run(" · "));
            if (seg.Lead.Length > 0)
                counts.Inlines.Add(new Run(seg.Lead) { ToolTip = seg.ToolTip });
            if (seg.Count.Length > 0)
                counts.Inlines.Add(Ink(new Run(seg.Count) { ToolTip = seg.ToolTip }, Fg, "TextBrightBrush"));
            if (seg.Words.Length > 0)
                counts.Inlines.Add(new Run(seg.Words) { ToolTip = seg.ToolTip });
            if (seg.Note.Length > 0)
            {
                var note = new Run(seg.Note) { ToolTip = seg.ToolTip };
                if (seg.NoteHueKey.Length > 0)
                {
                    Ink(note, Fg, seg.NoteHueKey);  // verdict hue for the mode callout
                }
                counts.Inlines.Add(note);
            }
        }
    }

    /// <summary>
    /// For cell "Ping" this writes to BalPingNum, BalPingArrow, BalPingThen, BalPingUnit,
    /// BalPingLabel and BalPingLine, and puts the tooltip on BalPingCell.
    /// </summary>
    private static void PaintBalanceCell(FrameworkElement scope, string cell, ReceiptStats.Cell c)
    {
        ((Run)scope.FindName("Bal" + cell + "Num")).Text = c.Number;
        ((Run)scope.FindName("Bal" + cell + "Arrow")).Text = c.Arrow;
        ((Run)scope.FindName("Bal" + cell + "Then")).Text = c.Then;
        ((Run)scope.FindName("Bal" + cell + "Unit")).Text = c.Unit;
        ((TextBlock)scope.FindName("Bal" + cell + "Label")).Text = c.Label;
        Ink((TextBlock)scope.FindName("Bal" + cell + "Line"), Fg, c.HueKey);
        // The containing cell carries the tooltip.
        ((FrameworkElement)scope.FindName("Bal" + cell + "Cell")).ToolTip = c.ToolTip;
    }

    // Shows as many ledger rows as the host's height fits and notes how many are hidden.
    private void FitReceiptRows()
    {
        if (ReceiptHost == null || ReceiptList == null) return;

        // ActualHeight is zero before the first layout pass. In that case nothing is hidden, and
        // every button counts as shown.
        double avail = ReceiptHost.ActualHeight;
        int shown = 0;
        if (avail > 0)
        {
            // A visible pending row uses one row's height. The 0.5 slack lets a row fit when the
            // space is up to half a unit short: space of 4×height − 0.4 still yields 4 rows.
            if (PendingRow.Visibility == Visibility.Visible) avail -= LedgerRowHeight;
            int fit = Math.Max(0, (int)Math.Floor((avail + 0.5) / LedgerRowHeight));
            foreach (UIElement child in ReceiptList.Children)
            {
                // Only Button rows are counted or hidden; the specimen row is never collapsed
                // here.
                if (child is not Button) continue;
                bool visible = shown < fit;
                child.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                if (visible) shown++;
            }
        }
        else
        {
            shown = ReceiptList.Children.OfType<Button>().Count();
        }

        // With 13 entries and 7 shown, this reads "last 7 of 13 · 50 kept". Otherwise the fixed
        // retention note is shown.
        LedgerNote.Text = _ledgerTotal > 0 && shown < _ledgerTotal
            ? $"last {shown} of {_ledgerTotal} · 50 kept"
            : "last 50 kept · across sessions";
    }

    internal static string ReceiptSubline(GpnReceipt r, bool open)
    {
        // Parts are ordered: the win's qualifying metric first, then one measurement branch, then
        // re-checks, then holding time. All are joined with " · ".
        var bits = new List<string>();

        // The qualifying metric leads.
        if (r.IsWin && r.WinReason == "loss" && r.RelayedLoss >= 0 && r.DirectLoss > r.RelayedLoss)
            bits.Add($"loss {r.DirectLoss:F0}%→{r.RelayedLoss:F0}%");
        else if (r.IsWin && r.WinReason == "jitter" && r.DirectJitter > 0 && r.RelayedJitter >= 0)
            bits.Add($"jitter {r.DirectJitter:F0}→{r.RelayedJitter:F0} ms");
        else if (r.IsWin && r.WinReason == "tail" && r.DirectP95 > 0 && r.RelayedP95 > 0)
            bits.Add($"p95 {r.DirectP95:F0}→{r.RelayedP95:F0} ms");

        if (ReceiptExporter.HasPairedComparison(r))
        {
            bits.Add($"direct {r.DirectMs:F0}");
            // Outcome receipts label the relay figure as the best relay.
            bits.Add(r.IsOutcome ? $"best relay {r.RelayedMs:F0}" : $"relay {r.RelayedMs:F0}");
        }
        // Direct undercut the relays: name the direct reading and the nearest relay hop.
        else if (r.WinReason == "direct-shortest")
        {
            if (r.DirectMs > 0) bits.Add($"direct {r.DirectMs:F0}");
            if (r.RelayedMs > 0) bits.Add($"nearest relay hop {r.RelayedMs:F0}");
        }
        // Connect-first without confirmation: the relay reading is an estimate at best.
        else if (r.ConnectFirst && !r.ConnectFirstConfirmed)
        {
            // An unconfirmed connect-first reading is marked as an estimate. With no relay figure,
            // it reads "not measured yet" while active and "never measured" once closed.
            bits.Add(r.RelayedMs > 0 ? $"relay {r.RelayedMs:F0} · est." :
                r.Active ? "not measured yet" : "never measured");
        }
        else
        {
            if (r.DirectMs > 0) bits.Add($"direct {r.DirectMs:F0}");
            if (r.RelayedMs > 0) bits.Add($"relay {r.RelayedMs:F0}");
            if (r.WinReason == "blocked") bits.Add("test blocked");
        }

        // This guarantees the subline is never empty.
        if (bits.Count == 0) bits.Add("nothing measurable");
        if (r.ReChecks > 0) bits.Add(r.ReChecks == 1 ? "1 re-check" : $"{r.ReChecks} re-checks");
        // Only open, non-outcome rows show holding time. 12.9 minutes truncates to "holding 12m",
        // and negatives clamp to 0.
        if (open && !r.IsOutcome) bits.Add($"holding {Math.Max(0, (int)r.HeldMinutes)}m");
        return string.Join(" · ", bits);
    }

    // Digit runs render in mono (tabular); words stay in the UI font.
    private static void AddMixedRuns(TextBlock tb, string text, FontFamily mono)
    {
        // The capturing group keeps the numbers in the split output: "direct 48 · relay 31.5"
        // splits into "direct ", "48", " · relay ", "31.5". Text pieces never start with a digit,
        // so the first-character test is enough.
        foreach (var seg in Regex.Split(text, @"(\d+(?:\.\d+)?)"))
        {
            if (seg.Length == 0) continue;
            var r = new Run(seg);
            if (char.IsDigit(seg[0])) r.FontFamily = mono;
            tb.Inlines.Add(r);
        }
    }

    // The row's strings — shared by the live ledger row's tooltip and its exported copy.
    private static (string Headline, string Full, string LossNote, string RedundancyNote) ReceiptSentence(GpnReceipt r)
    {
        // Each case is chosen by the first test that matches. Outcome receipts come first, then
        // missing readings, then the median wording: direct 60 and relay 42 give "60 → 42 ms".
        string rc = r.ReChecks > 0 ? $" · re-checked {r.ReChecks}×" : "";
        string nums;
        if (r.IsOutcome)
            nums = r.RelayedMs > 0 ? $"best relay {r.RelayedMs:F0} ms vs {r.DirectMs:F0} ms direct" : $"direct {r.DirectMs:F0} ms";
        else if (r.DirectMs <= 0 && r.RelayedMs <= 0)
            nums = "no comparison measured";
        else if (r.DirectMs <= 0)
            nums = $"{r.RelayedMs:F0} ms relayed (direct never measured)";
        else if (r.RelayedMs <= 0)
            nums = $"{r.DirectMs:F0} ms direct (relayed never measured)";
        else if (r.WinReason == "median")
            nums = $"{r.DirectMs:F0} → {r.RelayedMs:F0} ms";
        else
            nums = $"{r.RelayedMs:F0} ms relayed vs {r.DirectMs:F0} ms direct";
        // A re-check re-measured both paths: show the latest pair when it drifted.
        bool stale = r.LastCheckDirectMs > 0 && r.LastCheckRelayedMs > 0 &&
            (Math.Abs(r.LastCheckDirectMs - r.DirectMs) > 0.5 ||
             Math.Abs(r.LastCheckRelayedMs - r.RelayedMs) > 0.5);
        // A drift above half a millisecond on either path appends the latest pair. A direct
        // reading of 60 that re-checks at 61 is enough to trigger it.
        if (stale) nums += $" · latest {r.LastCheckRelayedMs:F0} ms vs {r.LastCheckDirectMs:F0} ms direct";
        string lossNote = r.LossClassNote;
        // A redundancy win is explained on the receipt itself.
        string redNote = r.UsedRedundancy ? r.RedundancyHeadline : "";
        string headline = r.Headline + " · " + nums + rc;
        string full = headline;
        if (lossNote.Length > 0) full += "\n" + lossNote;
        if (r.ScopeNote.Length > 0)
        {
            var sn = r.ScopeNote;
            // Capitalises the scope note's first letter and adds a full stop, so "scope x" becomes
            // "Scope x.". The length check keeps the indexing in range.
            full += $"\n{char.ToUpperInvariant(sn[0])}{sn[1..]}.";
        }
        // Headline is used by the exported copy, Full by the live tooltip, and the two notes by
        // the export footer.
        return (headline, full, lossNote, redNote);
    }

    private Button LedgerButton(GpnReceipt r, bool open)
    {
        // The row height is fixed at LedgerRowHeight, which is the same unit FitReceiptRows
        // divides by. The receipt rides on Tag.
        var button = new Button
        {
            Style = (Style)FindResource("GpnLedgerRowButton"), Content = LedgerRow(r, open),
            Tag = r, Height = LedgerRowHeight, ToolTip = ReceiptSentence(r).Full
        };
        button.Click += LedgerRow_Click;
        return button;
    }

    // forExport:true → the copy handed out: the sentence and notes wrap below the grid.
    private Border LedgerRow(GpnReceipt r, bool open, bool forExport = false)
    {
        var mono = (FontFamily)FindResource("MonoFont");
        var grid = new Grid();

        // Positive widths become fixed columns; zero or negative ones become star columns that
        // share the rest.
        var widths = ReceiptExporter.LedgerColumnWidths;
        for (int col = 0; col < widths.Length; col++)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = widths[col] > 0 ? new GridLength(widths[col])
                    : new GridLength(1, GridUnitType.Star)
            });

        var padR = new Thickness(0, 0, 12, 0);

        // Dates are shown in local time, so "today" matches the user's day.
        var local = r.WhenUtc.ToLocalTime();
        // An open row reads "now". A row from the user's local day shows "HH:mm", and older rows
        // show "MMM d".
        var dateText = Ink(new TextBlock
        {
            Text = open ? "now"
                : local.Date == DateTime.Now.Date ? local.ToString("HH:mm")
                : local.ToString("MMM d"),
            FontFamily = mono, FontSize = 12.0, VerticalAlignment = VerticalAlignment.Center,
            Margin = padR
        }, Fg, open ? "CyanBrush" : "TextDimBrush");
        Grid.SetColumn(dateText, 0);
        grid.Children.Add(dateText);

        var headline = new TextBlock
        {
            // The game leads; the relay city stands in when no game was named.
            Text = string.IsNullOrWhiteSpace(r.Game) ? (r.RelayCity == "" ? "session" : r.RelayCity) : r.Game,
            FontSize = 14.0,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Ink(headline, Fg, "TextBrightBrush");

        var sub = new TextBlock
        {
            FontSize = 12.0,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 2, 0, 0)
        };
        Ink(sub, Fg, "TextDimBrush");
        // The subline digits render in the mono font.
        AddMixedRuns(sub, ReceiptSubline(r, open), mono);

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = padR };
        stack.Children.Add(headline);
        stack.Children.Add(sub);
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        // Route chip first, reason tag after.
        var tagStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = padR };
        tagStack.Children.Add(RouteChip(r));
        // Outcome rows carry only the route chip. Other rows add the reason tag when ReceiptTag
        // returns one.
        if (!r.IsOutcome && ReceiptTag(r) is { } rt)
        {
            rt.Margin = new Thickness(8, 0, 0, 0);
            tagStack.Children.Add(rt);
        }

        Grid.SetColumn(tagStack, 2);
        grid.Children.Add(tagStack);

        var value = new TextBlock
        {
            FontFamily = mono, FontSize = 14.0, FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
        };
        // Outcomes always read "±0". Rows without a direct reading read "—".
        if (r.IsOutcome)
        {
            value.Text = "±0";
            Ink(value, Fg, "TextBrush");
        }
        else if (r.DirectMs <= 0)
        {
            value.Text = "—";
            Ink(value, Fg, "TextMutedBrush");
        }
        else
        {
            // A positive delta prints as a reduction: 12.3 reads "−12 ms" and −3 reads "+3 ms".
            // Anything within half a millisecond reads "±0". Non-wins take the warning hue, wins
            // with a gain take the success hue, and the rest are dim.
            double dt = r.DeltaMs;
            value.Text = dt > 0.5 ? $"−{dt:F0} ms" : dt < -0.5 ? $"+{-dt:F0} ms" : "±0";
            Ink(value, Fg, !r.IsWin ? "WarnTextBrush" :
                dt > 0.5 ? "SuccessBrush" : "TextDimBrush");
        }

        Grid.SetColumn(value, 3);
        grid.Children.Add(value);

        // Exported copy: the sentence and the notes go below the grid.
        FrameworkElement capture = grid;
        if (forExport)
        {
            // The sentence is indented by the first column's width, so it lines up under the
            // headline column.
            var shotStack = new StackPanel();
            shotStack.Children.Add(grid);
            var (sentence, _, lossNote, redNote) = ReceiptSentence(r);
            shotStack.Children.Add(Ink(new TextBlock
            {
                Text = sentence,
                FontSize = 11.0,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(widths[0], 4, 0, 0)
            }, Fg, "TextMutedBrush"));
            var shotFoot = string.Join("  ·  ", new[] { lossNote, redNote }
                .Where(x => !string.IsNullOrEmpty(x)));
            // The loss and redundancy footer is added only for open rows that have at least one
            // note.
            if (open && shotFoot.Length > 0)
                shotStack.Children.Add(Ink(new TextBlock
                {
                    Text = shotFoot,
                    FontSize = 11.0, FontStyle = FontStyles.Italic, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(widths[0], 3, 0, 0)
                }, Fg, "TextMutedBrush"));
            capture = shotStack;
        }

        // Live rows get a top divider line; exported rows have no border.
        var inner = new Border
        {
            MinHeight = 46,
            Padding = new Thickness(0, 5, 0, 5),
            BorderThickness = forExport ? new Thickness(0) : new Thickness(0, 1, 0, 0),
            Child = capture
        };
        if (!forExport) Ink(inner, Border.BorderBrushProperty, "DividerBrush");

        // The background rides on the wrapper; exported closed rows get no side inset.
        double wrapPad = forExport && !open ? 0d : 8d;
        var wrapper = new Border
        {
            Padding = new Thickness(wrapPad, 0, wrapPad, 0),
            Background = Brushes.Transparent,
            Child = inner
        };
        // The open row is tinted to set it apart from the stored rows.
        if (open) Ink(wrapper, Border.BackgroundProperty, "CyanSoftBrush");
        return wrapper;
    }
}
