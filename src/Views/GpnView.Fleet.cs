using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

// Every computation this page performs lives on MainWindow and is published as
// a bindable property — here there is only projection of those values into
// rows, text, enabled state and brushes.
public partial class GpnView
{
    // ---- Detail ------------------------------------------------------------

    /// <summary>
    /// Fill a region with one row per relay. Tested relays show the full path,
    /// the others only the hop from this PC.
    /// </summary>
    private void PopulateRelays(GpnSession r)
    {
        // The list is cleared before anything else so the early return for a session with no
        // relays leaves it empty, and LayoutFleetRows then shows the empty-state text instead of
        // stale rows.
        RelayList.Children.Clear();
        _fleetSession = r;
        UpdateFleetHead(MainWindow.Gpn?.KnownRelays);
        if (r.Relays == null || r.Relays.Count == 0) { LayoutFleetRows(); return; }

        // A relay counts as pinned if either the per-game pin for the current game names it or the
        // relay carries its own IsPinned flag; see the row construction below.
        string? pinned = MainWindow.Gpn?.GetPinnedRelayId(_autoListGame);
        bool anyTested = r.Relays.Any(x => x.Tested);
        RelayNote.Text    = anyTested
            ? "path = you → relay → server · hop = you → relay"
            : FleetNoteIdle;
        RelayNote.ToolTip = anyTested
            ? "A tunnel-tested relay shows its full path to the server; the others show only the hop from your PC to the relay. The two are different measurements and are not compared."
            : _relayNoteTip;

        // This is the slowest tested, reachable full path, and it scales every bar.
        // DefaultIfEmpty(0) keeps Max from throwing when nothing was tested. With 0, frac stays -1
        // and no bar is drawn. Example: paths of 30 and 60 ms give fractions 0.5 and 1.0.
        double worst = r.Relays.Where(x => x.Tested && x.Reachable).Select(x => x.Ms).DefaultIfEmpty(0).Max();
        // Engaged on a proven win: the row carrying the game is marked as the winner.
        bool carrying = r.Engaged && GpnReceipt.IsProvenWinReason(r.WinReason);
        // A relay is carried only while engaged, when CandidateId indexes this exact instance
        // (reference equality, not Id), and when continuity is owned or active. An out-of-range
        // CandidateId yields null, so no row matches.
        bool Carried(RelayResult rl) => r.Engaged
            && ReferenceEquals(r.Relays.ElementAtOrDefault(r.CandidateId), rl)
            && (r.RouteContinuityOwner || r.Continuity != ContinuityState.None);
        // Sort order: the carried row first, then by one latency key. Tested-reachable rows use
        // the full path, untested rows the hop, and everything unmeasured gets MaxValue and sinks
        // to the bottom. The original index breaks ties, so equal rows keep the session's order.
        foreach (var x in r.Relays.Select((rl, i) => (rl, i))
                                  .OrderBy(k => Carried(k.rl) ? 0 : 1)
                                  .ThenBy(k => k.rl.Tested && k.rl.Reachable ? k.rl.Ms
                                           : (!k.rl.Tested && k.rl.EndpointMs >= 0) ? k.rl.EndpointMs : double.MaxValue)
                                  .ThenBy(k => k.i).Select(k => k.rl))
        {
            bool carried = Carried(x);
            double ms; double frac = -1;
            string? tone = null;
            string caption; string? tag;
            // The branches are checked in priority order. A measured full path wins over every
            // other state, and a carried relay without one is still labelled "in use", as a hop.
            if (x.Tested && x.Reachable)
            {
                ms = x.Ms;
                // frac is at most 1 because worst is the maximum of the same set.
                frac = worst > 0 ? x.Ms / worst : -1;
                if (carried)
                {
                    tone = carrying ? "win" : "best";
                    tag = "in use";
                    caption = x.City + " · full path tested · carrying the game";
                }
                else if (x.IsBest && !r.Engaged) { tone = "best"; tag = "best"; caption = x.City + " · full path tested · best tested"; }
                else { tag = "path"; caption = x.City + " · full path tested"; }
            }
            else if (carried)
            {
                // The hop may be unknown (-1); the row then shows "—" but keeps its "in use" tag.
                ms = x.EndpointMs >= 0 ? x.EndpointMs : -1;
                tone = "hop"; tag = "in use";
                caption = x.City + " · carrying the game — not full-path tested; the number is only the hop from your PC to the relay";
            }
            else if (x.Tested && x.NotMeasuredWhy.Length > 0)
            {
                ms = -1; tone = "none"; tag = "no result";
                caption = x.City + " · not measured — " + x.NotMeasuredWhy;
            }
            else if (x.Tested && !x.Reachable && x.TunnelUp)
            {
                ms = -1; tone = "warn"; tag = "blocked";
                caption = x.City + " · blocked on this PC — the tunnel came up but probes were blocked here";
            }
            else if (x.Tested)
            {
                ms = -1; tone = "none"; tag = "no reply";
                caption = x.City + " · tunnel-tested, no reply";
            }
            else if (x.EndpointMs >= 0)
            {
                ms = x.EndpointMs; tone = "hop"; tag = "hop";
                caption = x.City + " · not tunnel-tested — this is only the hop from your PC to the relay";
            }
            else { ms = -1; tone = "none"; tag = ""; caption = x.City + " · not measured"; }
            // Any negative ms renders as "—". In the pinned argument && binds tighter than ||, so
            // the result is (per-game pin matches) or IsPinned.
            RelayList.Children.Add(FleetRow(x.Id, x.City,
                ms < 0 ? "—" : $"{ms:F0}", frac, true,
                pinned != null && pinned == x.Id || x.IsPinned, tone, caption, tag));
        }
        LayoutFleetRows();
    }

    /// <summary>One two-line row: state mark + city/tag, an inline usage bar, the millisecond figure. The whole row is the pin control.</summary>
    private Button FleetRow(string id, string city, string msText, double frac,
                            bool live, bool pinned, string? tone, string tip, string? tag = null)
    {
        // There are four fixed columns: mark, name, bar, number. The tag column is added only for
        // a non-null tag; an empty tag still reserves its 58 px.
        var g = new Grid { MinHeight = 18 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(94) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
        if (tag != null) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });

        // The warn mark takes precedence, so a blocked relay that is also pinned shows the ban
        // icon, not the pin.
        if (tone == "warn")
            g.Children.Add(Ink(new Icon { Size = 11, Data = (Geometry)FindResource("GpnIcoBan"), VerticalAlignment = VerticalAlignment.Center }, Fg, "WarnTextBrush"));
        else if (pinned)
        {
            // The chosen one carries the accent mark.
            var pin = Ink(new Icon { Size = 11, Data = (Geometry)FindResource("GpnIcoPin"), VerticalAlignment = VerticalAlignment.Center }, Fg, "AccentTextBrush");
            g.Children.Add(pin);
        }
        else if (!live) // idle: a hollow mark
            g.Children.Add(Ink(new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, StrokeThickness = 1.5,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left }, System.Windows.Shapes.Shape.StrokeProperty, "TextMutedBrush"));

        var nameT = Ink(new TextBlock { Text = city, FontSize = 13, FontWeight = tone == "best" || tone == "win" ? FontWeights.SemiBold : FontWeights.Normal,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) },
            Fg, !live || tone == "none" ? "TextMutedBrush" : tone == "best" || tone == "win" ? "TextBrightBrush" : "TextBrush");
        Grid.SetColumn(nameT, 1);
        g.Children.Add(nameT);

        // The inline bar: width = this relay's share of the slowest tested full path.
        // Idle rows get a dashed track instead.
        FrameworkElement? bar = null;
        if (!live)
        {
            bar = Ink(new System.Windows.Shapes.Rectangle { Height = 6, RadiusX = 3, RadiusY = 3,
                StrokeThickness = 1, StrokeDashArray = new System.Windows.Media.DoubleCollection { 3, 2 },
                VerticalAlignment = VerticalAlignment.Center }, System.Windows.Shapes.Shape.StrokeProperty, "IdleBorderBrush");
        }
        else if (frac >= 0)
        {
            var bar1 = new ProgressBar { Style = (Style)FindResource("DsBar") }; // sunken track, accent fill — read-only
            // The floor of 2 keeps a very fast relay's bar visible. Example: frac 0.01 gives 1,
            // which is raised to 2; frac 0.5 gives 50.
            bar1.Value = System.Math.Max(2, frac * 100);
            bar1.VerticalAlignment = VerticalAlignment.Center;
            // Without this the bar would take clicks and hover away from the row button.
            bar1.IsHitTestVisible = false; // the whole row is the pin control below
            bar = Ink(bar1, Fg, tone == "win" ? "SuccessBrush" : tone == "warn" ? "WarnBrush" : tone == "best" ? "TextBrush" : "TextDimBrush");
        }
        if (bar != null) { Grid.SetColumn(bar, 2); g.Children.Add(bar); }

        // The number has to be there even when there is no bar to show it.
        var num = Ink(new TextBlock { Text = msText, FontFamily = (FontFamily)FindResource("MonoFont"), FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center },
            Fg, !live || tone == "none" ? "TextMutedBrush" : tone == "win" ? "SuccessBrush" : tone == "warn" ? "WarnTextBrush" : tone == "hop" ? "TextDimBrush" : "TextBrush");
        Grid.SetColumn(num, 3);
        g.Children.Add(num);

        if (tag != null)
        {
            var tagT = Ink(new TextBlock { Text = tag, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 1, 0, 0) },
                Fg, tone == "win" ? "SuccessBrush" : tone == "warn" ? "WarnTextBrush" : tone == "best" ? "TextBrush" : "TextMutedBrush");
            if (tone == "best" || tone == "win") tagT.FontWeight = FontWeights.Medium;
            Grid.SetColumn(tagT, 4);
            g.Children.Add(tagT);
        }

        // With no game detected the row is disabled. ShowOnDisabled below keeps its tooltip
        // readable so the user learns why.
        bool canPin = !string.IsNullOrWhiteSpace(_autoListGame);
        string pinHint = !canPin ? "Start a game to pin a relay for it"
                       : pinned ? "Pinned for " + _autoListGame + " — click to let Smart Route pick by measurement"
                       : "Click to always use this relay for " + _autoListGame;
        var row = new Button { Style = (Style)FindResource("GpnFleetRowButton"), Content = g, Tag = id, IsEnabled = canPin, ToolTip = tip + "\n" + pinHint };
        ToolTipService.SetShowOnDisabled(row, true);
        // The screen-reader name adds " ms" only to a real number. Example: "Paris 42 ms in use",
        // or "Paris —" for an unmeasured relay with an empty tag.
        AutomationProperties.SetName(row, $"{city} {msText}{(msText == "—" ? "" : " ms")}{(string.IsNullOrEmpty(tag) ? "" : " " + tag)}");
        row.Click += Pin_Click;
        return row;
    }

    /// <summary>Per-row height is the viewport divided by the row count, so all rows fit without scrolling where possible.</summary>
    private void LayoutFleetRows()
    {
        // The count is taken before SyncFleetEmpty, which only toggles visibility and does not
        // change the children.
        int n = RelayList.Children.Count;
        SyncFleetEmpty();
        if (n == 0) return;
        // Rows share the viewport: the panel scrolls only when n × the minimum pitch is
        // taller than what the container offers.
        double viewport = RelayScroll.ActualHeight;
        // ActualHeight is 0 before the first layout pass, so a fixed 26 px pitch is used until the
        // viewport is known. Otherwise each row gets an equal whole-pixel share, capped at 40: a
        // 300 px viewport with 10 rows gives 30.
        double pitch = viewport > 0
            ? System.Math.Clamp(System.Math.Floor(viewport / n), FleetMinPitch, 40)
            : 26;
        // When the rows cannot all fit, pick a pitch that divides the viewport evenly
        // so a whole number of rows is visible.
        if (viewport > 0 && n * FleetMinPitch > viewport)
            pitch = viewport / System.Math.Max(1, System.Math.Floor(viewport / FleetMinPitch));
        foreach (var child in RelayList.Children)
            if (child is FrameworkElement f && f.Height != pitch) f.Height = pitch;
    }

    /// <summary>
    /// Empty state with an honest reason: no tested relays, still loading, not
    /// available in this country, or the list could not be loaded.
    /// </summary>
    private void SyncFleetEmpty()
    {
        bool textEmpty = RelayList.Children.Count == 0;
        if (textEmpty)
        {
            var gpn = MainWindow.Gpn;
            // The reasons are checked in this order: relays known but none in the list, fetch
            // still pending, country unavailable, and then fetch failure as the fallback.
            string why = (gpn?.KnownRelays.Count ?? 0) > 0
                ? "No relays were tested on this run"
                : !_fleetFetchDone ? "Loading relays…"
                : gpn?.CountryUnavailable == true ? "Smart Route isn't available in your country.".TrimEnd('.')
                : "Couldn't load the relay list — measuring still works";
            if (FleetEmpty.Text != why) FleetEmpty.Text = why;
        }
        SetVis(FleetEmpty, textEmpty);
        SetVis(RelayNote, !textEmpty);
    }

    private void ProbeIdleRelays(GpnService gpn)
    {
        // This flag stops overlapping runs. It is reset through the dispatcher in finally, so it
        // is only ever written on the UI thread, including after an exception.
        if (_idleProbeBusy) return;
        // Only enabled relays that were seen recently (or never timestamped) are probed.
        var relays = gpn.KnownRelays.Where(r => r != null && r.Enabled
            && (r.LastSeenUtc is not { } seen || (System.DateTime.UtcNow - seen) <= System.TimeSpan.FromMinutes(15))).ToArray();
        if (relays.Length == 0) return;
        _idleProbeBusy = true;
        _ = Task.Run(async () =>
        {
            try
            {
                // The probe itself: fresh idle pings for the relays picked above.
                await RefreshIdlePingsAsync(relays);
                await Dispatcher.InvokeAsync(() =>
                {
                    // A result on screen keeps its own relay rows, as in every other idle repaint.
                    if (!_showingResult) PopulateRelaysIdle(gpn.KnownRelays);
                    // Idle → idle happens away from the toggle, so the button has to be
                    // asked here rather than told.
                    RefreshAutoSwitch(gpn);
                    PaintRoutingHealth(gpn);
                });
            }
            catch (Exception ex) { AuditLog.OnError("ProbeIdleRelays", ex); }
            finally { await Dispatcher.InvokeAsync(() => _idleProbeBusy = false); }
        });
    }

    /// <summary>
    /// The auto-switch toggle, asked from the service: the service holds the setting (it loads it
    /// at init and drops it on dispose), so the check mark and the chosen-games count are re-read.
    /// </summary>
    private void RefreshAutoSwitch(GpnService gpn)
    {
        // Setting IsChecked raises no Click, so nothing is written back to the service.
        if (AutoSwitchToggle.IsChecked != gpn.AutoSwitch) AutoSwitchToggle.IsChecked = gpn.AutoSwitch;
        UpdateAutoCount();
    }

    /// <summary>
    /// The health strip, read from the service's health record: shown only while a relay carries
    /// the traffic, with the session's status and its dot.
    /// </summary>
    private void PaintRoutingHealth(GpnService gpn)
    {
        bool engaged = gpn.EngagedNow;
        SetVis(HealthStrip, engaged);
        var h = gpn.Health;
        // An engaged service whose record hasn't come up yet keeps the strip's last reading.
        if (!engaged || !h.Engaged) return;
        bool healthy = h.Status == "Healthy";
        HealthState.Text = h.Status;
        Ink(HealthDot, System.Windows.Shapes.Shape.FillProperty, healthy ? "SuccessBrush" : "WarnBrush");
        Ink(HealthState, Fg, healthy ? "TextBrush" : "WarnTextBrush");
    }

    /// <summary>
    /// A pin is the operator overriding Smart Route for the current game, so the
    /// choice is stored per game and the list is repainted in its new order.
    /// </summary>
    private void Pin_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || sender is not Button b || b.Tag is not string id) return;
        var gpn = MainWindow.Gpn;
        if (gpn == null || string.IsNullOrWhiteSpace(_autoListGame)) return;
        string? before = gpn.GetPinnedRelayId(_autoListGame);
        // Clicking the relay that is already pinned clears the pin, so the row works as a toggle.
        gpn.SetPinnedRelay(_autoListGame, before == id ? null : id);
        _idleRelayCount = -1; // force a repaint — the ORDER changed, not just a dot
        // While a test result is on screen the list stays as it is; the new pin shows the next
        // time the idle list is painted.
        if (!_showingResult) PopulateRelaysIdle(gpn.KnownRelays);
        AddActivity(before == id ? "Unpinned relay for " + _autoListGame + "."
                                  : "Pinned relay for " + _autoListGame + ".", null);
    }

    /// <summary>The auto-switch tile is the checkbox itself.</summary>
    private void AutoSwitch_Click(object sender, RoutedEventArgs e)
    {
        // Click handlers bail out before Loaded, so nothing is written back to the service while
        // the page is being set up.
        if (!IsLoaded) return;
        MainWindow.Gpn?.SetAutoSwitch(AutoSwitchToggle.IsChecked == true);
    }

    private void ShareIntel_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        MainWindow.Gpn?.SetShareRouteIntel(ShareIntelToggle.IsChecked == true);
    }

    /// <summary>
    /// Pick the games Smart Route will engage for on its own.
    /// </summary>
    private void AutoGame_Toggle(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || sender is not CheckBox c || c.Tag is not string game) return;
        MainWindow.Gpn?.SetAutoGame(game, c.IsChecked == true);
        UpdateAutoCount();
    }

    private void ChooseGames_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // The list is rebuilt only when the flyout is about to open, so closing it does not
        // repopulate.
        if (!AutoPopup.IsOpen) PopulateAutoGames();
        ToggleFlyout(AutoPopup, AutoRow, 360);
    }

    private void PopulateAutoGames()
    {
        if (AutoGameList == null) return;
        AutoGameList.Children.Clear();
        var gpn  = MainWindow.Gpn;
        var game = MainWindow.Guardian;
        // The game already running is offered FIRST and under its own name — it is the likeliest
        // title there is, and hunting for it in the library is exactly the work this removes.
        string? running = game?.LastDetectedGame ?? game?.LastActiveEmulator;
        var candidates = gpn?.Games.AutoCandidates ?? new System.Collections.Generic.List<GameNetProfile>();
        // The running game is added only when it is not already a candidate, so a title never
        // appears twice. Its own policy decides whether its checkbox is locked.
        if (!string.IsNullOrWhiteSpace(running) && !candidates.Any(c => SameGame(c.Game, running)))
        {
            // With no service, the running game is treated as allowed.
            var policy = gpn != null ? gpn.Games.Decide(running) : GpnAutoPolicy.AllowAuto;
            AutoGameList.Children.Add(AutoGameRow(running, gpn?.IsAutoGame(running) == true,
                true, policy == GpnAutoPolicy.AllowAuto, gpn?.Games.BadgeFor(running) ?? ""));
        }
        foreach (var c in candidates)
            AutoGameList.Children.Add(AutoGameRow(c.Game, gpn?.IsAutoGame(c.Game) == true,
                running != null && SameGame(c.Game, running), true, ""));
        if (AutoGameList.Children.Count == 0)
        {
            var none = new TextBlock { Text = "No games on the automatic list yet.",
                Margin = new Thickness(0, 6, 0, 0) };
            none.SetResourceReference(StyleProperty, "DsSmall");
            AutoGameList.Children.Add(none);
        }
        UpdateAutoCount();
    }

    private void UpdateAutoCount()
    {
        int on = 0, total = 0;
        foreach (var b in AutoGameList.Children.OfType<Border>())
        if (b.Child is Grid gd)
        foreach (var c in gd.Children.OfType<CheckBox>())
        {
            // Locked rows are left out of both counts, so "n of m" covers only games the user can
            // actually switch.
            if (!c.IsEnabled) continue;
            total++;
            if (c.IsChecked == true) on++;
        }
        AutoCount.Text = total > 0 ? $"{on} of {total} on" : "";
        AutoSwitchToggle.ToolTip = total > 0
            ? $"Auto routes only the games you choose — {on} of {total} chosen"
            : "Auto routes only the games you choose";
    }

    private static bool SameGame(string a, string b) => string.Equals(Norm(a), Norm(b), System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The suffixes are removed before a case-insensitive compare, so "Game (PC)" matches "game
    /// (emulator)".
    /// </summary>
    private static string Norm(string s) => s.Replace("(emulator)", "").Replace("(PC)", "").Trim();

    /// <summary>
    /// One selectable row — name, status, and the on/off checkbox.
    /// A game that cannot be engaged by policy still shows, but its checkbox is locked and a
    /// badge says why.
    /// </summary>
    private Border AutoGameRow(string name, bool on, bool running, bool canAuto, string badge)
    {
        var b = new Border { MinHeight = 46, Padding = new Thickness(0, 6, 0, 6) };
        b.SetResourceReference(StyleProperty, "DsRow");
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        text.Children.Add(Ink(new TextBlock { Text = name, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis },
            Fg, "TextBrightBrush"));
        text.Children.Add(Ink(new TextBlock
        {
            Text = !canAuto && badge != "" ? badge
                 : running ? "running now" : "auto-engages when it launches",
            FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0)
        }, Fg,
             !canAuto ? "WarnTextBrush" : running ? "CyanBrush" : "TextDimBrush"));
        Grid.SetColumn(text, 0);

        var c = new CheckBox { Style = (Style)FindResource("DsToggle"), VerticalAlignment = VerticalAlignment.Center,
            IsChecked = on & canAuto, Tag = name, IsEnabled = canAuto,
            ToolTip = canAuto ? null : "Auto-pilot is only for titles on our automatic-routing list — you can still engage this game manually." };
        ToolTipService.SetShowOnDisabled(c, true); // the locked row has to say WHY, not just look off
        c.Click += AutoGame_Toggle;
        Grid.SetColumn(c, 1);

        g.Children.Add(text);
        g.Children.Add(c);
        b.Child = g;
        return b;
    }

    /// <summary>A brush from the theme resources.</summary>
    private Brush Br(string key) => (Brush)FindResource(key);

    /// <summary>Bind a property to a theme resource so it follows theme changes.</summary>
    private static T Ink<T>(T e, DependencyProperty p, string key) where T : DependencyObject
    {
        // Any other DependencyObject is returned unchanged, without a binding.
        if (e is FrameworkElement fe) fe.SetResourceReference(p, key);
        else if (e is FrameworkContentElement fce) fce.SetResourceReference(p, key);
        return e;
    }

    private void PaintVitals(LatencyStats q)
    {
        QP95.Text = $"{q.P95Ms:F0}";
        // The thresholds are p95 above 120 ms, jitter above 15 ms and loss above 1%; each turns
        // its figure to the warning brush.
        Ink(QP95, Fg, q.P95Ms <= 120 ? "TextBrush" : "WarnTextBrush");
        QJitter.Text = $"{q.JitterMs:F0}";
        Ink(QJitter, Fg, q.JitterMs <= 15 ? "TextBrush" : "WarnTextBrush");
        QLoss.Text = $"{q.LossPercent:F0}%";
        Ink(QLoss, Fg, q.LossPercent <= 1 ? "TextBrush" : "WarnTextBrush");
    }

    private void ClearVitals()
    {
        QP95.Text = "—";
        QJitter.Text = "—";
        QLoss.Text = "—";
        // These are resource references, so the muted colour follows theme changes just like the
        // live values.
        Ink(QP95, Fg, "TextMutedBrush");
        Ink(QJitter, Fg, "TextMutedBrush");
        Ink(QLoss, Fg, "TextMutedBrush");
    }
}
