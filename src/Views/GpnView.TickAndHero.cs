using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views
{
    public partial class GpnView : UserControl, IFixedCanvasPage, IPageCleanup
    {
        /// <summary>
        /// Each beat of the page timer rebuilds the whole screen from the service state. The early
        /// returns below end the beat once the screen has been decided, so the order of the later
        /// blocks matters.
        /// </summary>
        private void Tick(object sender, EventArgs e)
        {
            // A beat that arrives after the page unloads must not touch controls or start
            // detection.
            if (!IsLoaded) return;
            var gpn = MainWindow.Gpn;
            if (gpn == null) return;
            // The periodic work below keys off this count: receipts on multiples of 15, relay
            // probes on count % 15 == 1.
            _tickCount++;

            SyncWgRows(gpn);
            SyncUltraGate(gpn);

            // Receipt history: every 15th beat, while a receipt is active or none exist yet.
            if (_tickCount % 15 == 0 && (gpn.ActiveReceipt != null || gpn.Receipts.Count == 0))
                RenderReceipts();

            var guardian = MainWindow.Guardian;
            var game = guardian?.LastDetectedGame ?? "";
            var emulator = guardian?.LastActiveEmulator ?? "";
            bool hasContext = !string.IsNullOrWhiteSpace(game) || !string.IsNullOrWhiteSpace(emulator);
            StateCtx.Text = " · " + (!string.IsNullOrWhiteSpace(game) ? game
                : !string.IsNullOrWhiteSpace(emulator) ? emulator + " (emulator)" : "no game running");

            // The effective context: a game beats an emulator.
            var ctxName = !string.IsNullOrWhiteSpace(game) ? game : emulator;
            SyncModelCopy(gpn, ctxName);
            // Ordinal comparison, so a change in letter case also counts as a new context.
            // Switching from a game to no game ("") counts too.
            if (!string.Equals(ctxName, _autoListGame, StringComparison.Ordinal))
            {
                // The detected game changed: refresh the picker, let the relays be listed
                // again, and drop a finished result that no session holds.
                _autoListGame = ctxName;
                PopulateAutoGames();
                // -1 can never equal a relay count, so the idle list is rebuilt on the next pass.
                _idleRelayCount = -1;
                _showingRevert = false;
                // A result is only dropped when nothing holds it. An engaged or engaging session
                // keeps its result across the change.
                if (_showingResult && !gpn.EngagedNow && !_engaging)
                {
                    _showingResult = false;
                    _resultServerIp = null;
                    _staleCandidateIp = null;
                    _staleTicks = 0;
                    _measuredIp = null; // re-measure now against the current server
                }
                // Runs after the fields are cleared above, so it only fires when a result survived
                // the change, and it relists that session's relays.
                if (_showingResult && _fleetSession != null) PopulateRelays(_fleetSession);
            }

            // Safety badge: visible whenever there is a context, so the user knows
            // before pressing engage whether auto engagement is allowed for this game.
            if (!string.IsNullOrWhiteSpace(ctxName))
            {
                // The policy picks the chip style and the badge text supplies the words. Both come
                // from the same game name, so they stay in step.
                var policy = gpn.Games.Decide(ctxName);
                var badgeText = gpn.Games.BadgeFor(ctxName);
                // Writing the text and tooltip only on change avoids resetting an open tooltip
                // every beat.
                if (SafetyBadgeText.Text != badgeText)
                {
                    SafetyBadgeText.Text = badgeText;
                    SafetyBadge.ToolTip = badgeText;
                }
                // Only the AllowAuto policy gets the plain chip. Every other policy is shown
                // with the warning style.
                string chipStyle = policy == GpnAutoPolicy.AllowAuto ? "DsChip" : "DsChipWarn";
                if (_safetyChipStyle != chipStyle)
                {
                    _safetyChipStyle = chipStyle;
                    // A resource reference follows theme changes. It is set only when the style
                    // key changes.
                    SafetyBadge.SetResourceReference(FrameworkElement.StyleProperty, chipStyle);
                }
                SafetyBadge.Visibility = Visibility.Visible;
            }
            else SafetyBadge.Visibility = Visibility.Collapsed;

            var engaged = gpn.EngagedNow;

            // A queued session is resolved once the engaged state flips or another
            // session replaces it; a finished, unqueued session then shows its result.
            if (_showingQueued && (engaged != _queuedWasEngaged || !ReferenceEquals(gpn.LastSession, _queuedSessionRef)))
            {
                _showingQueued = false;
                var done = gpn.LastSession;
                // A session that is still queued, or is the same one that was queued, has no new
                // result to show. In that case the queued view just closes.
                if (done != null && !done.QueuedForBoundary && !ReferenceEquals(done, _queuedSessionRef))
                    ShowResult(done);
            }

            // Rows follow the measured state: Disengage when routed, Route my game when not.
            DisengageBtn.Visibility = engaged ? Visibility.Visible : Visibility.Collapsed;
            // Hidden while an engage is in flight, so it cannot be pressed twice.
            EngageBtn.Visibility = engaged || _engaging ? Visibility.Collapsed : Visibility.Visible;

            // The force-engage banner is dropped while engaged or when no result is on screen.
            if (engaged || !_showingResult) SetForceEngage(false);

            // Engaged session health: uptime since the tunnel came up.
            HealthStrip.Visibility = engaged ? Visibility.Visible : Visibility.Collapsed;
            if (engaged && gpn.Health.Engaged)
            {
                // An unset timestamp (default) would show an uptime of about two thousand years.
                // The last text is kept instead.
                if (gpn.Health.EngagedAtUtc != default)
                {
                    var up = DateTime.UtcNow - gpn.Health.EngagedAtUtc;
                    // Over an hour shows hours plus the minute component: 1 h 5 min → "1h 05m".
                    // Under an hour shows mm:ss: 4 min 7 s → "04:07".
                    HealthUptime.Text = up.TotalHours >= 1 ? $"{(int)up.TotalHours}h {up.Minutes:00}m" : $"{up.Minutes:00}:{up.Seconds:00}";
                }
            }

            // The fleet panel re-probes the known relays on a fixed beat.
            if (_tickCount % 15 == 1) ProbeIdleRelays(gpn);

            // Re-list the idle relays whenever the known set changes size; the first
            // non-empty list of this visit is probed right away.
            if (!_showingResult && gpn.KnownRelays.Count != _idleRelayCount)
            {
                // The immediate probe happens once per visit: _fleetProbedThisVisit stays true
                // afterwards.
                if (!_fleetProbedThisVisit && gpn.KnownRelays.Count > 0)
                {
                    _fleetProbedThisVisit = true;
                    // Probing again on a count % 15 == 1 beat would send two probe rounds in the
                    // same beat.
                    if (_tickCount % 15 != 1) ProbeIdleRelays(gpn); // else this tick already did
                }
                PopulateRelaysIdle(gpn.KnownRelays);
                // Recorded after the list is built, so the next change in size triggers a rebuild.
                _idleRelayCount = gpn.KnownRelays.Count;
            }

            // Server detection runs for the live context: the game when one is running,
            // otherwise the running emulator. Only one detection is in flight at a time.
            if (hasContext) RefreshServerAsync(gpn, ServerCtxKey(game, emulator));

            // What the user is looking at, in priority order:
            //   1. an engaged session            → its result, or the live header
            //   2. a just-measured result        → sticky until it goes stale
            //   3. a live server                 → measured direct path, engageable
            //   4. nothing                       → the idle prompt with the last stored test
            var serverNow = hasContext && string.Equals(_lastServerCtx, ServerCtxKey(game, emulator), StringComparison.Ordinal)
                ? _lastServer : null;
            SyncRegionWatch(serverNow);
            if (serverNow == null)
            {
                // With no server, the caption, buttons and measured IP are reset before the view
                // is chosen.
                SetServerCaption(null);
                MeasureBtn.Visibility = Visibility.Collapsed; // Re-test needs a server
                MeasureBtn.IsEnabled = false;
                EngageBtn.IsEnabled = false;
                EngageBtn.ToolTip = gpn.GpnEnabled
                    ? "Start your game first — Smart Route tests against its live server."
                    : "Smart Route is temporarily paused from our side. Measuring and receipts still work; routing returns automatically — no action needed.";
                _measuredIp = null; // a returning server deserves a fresh test
                // Any engage, revert or queued view in progress keeps the screen. Only a fully
                // quiet page falls back to idle.
                if (!engaged && !_engaging && !_showingRevert && !_showingQueued)
                {
                    if (_showingResult)
                    {
                        _showingResult = false;
                        _resultServerIp = null;
                        // The result view marks relays differently, so dropping it forces a plain
                        // relist.
                        _idleRelayCount = -1; // fleet relays back to plain; re-list them next beat
                    }
                    SetIdleHero();
                    // Idle ends the beat: nothing after this needs a server.
                    return;
                }
                // A session that is still live with no server context at all: say its
                // status rather than going blank.
                if (engaged && !_engaging && !_showingResult)
                {
                    var paint = EngagedPaint(gpn);
                    SetStateWord(paint.Word, paint.Key);
                    HeroTitle.Text = "Smart Route active";
                    // Connect-first keeps its own wording, including the not-proven and reverting
                    // states. Other reasons get the guarded line.
                    SetVerdict(gpn.EngagedWinReason == "connect-first" ? paint.Verdict
                        : "A relay is carrying this session's traffic. It's guarded — it reverts by itself if it stops helping, or press Stop.");
                    EnsurePathState(RouteState.Engaged, gpn.EngagedRelay?.City ?? "relay");
                }
                return;
            }
            SetServerCaption(CaptionServer(serverNow, engaged));
            var canMeasure = gpn.CanMeasureDirect;
            MeasureBtn.Visibility = Visibility.Visible;
            // Disabled during a measurement so runs never overlap.
            MeasureBtn.IsEnabled = !_measuring && canMeasure;
            MeasureBtn.ToolTip = canMeasure ? "Re-measure your direct path"
                : "Can't measure your direct path from inside the route on this PC.";
            // Every gate must pass. Paused routing or an unavailable country disables engage even
            // with a live server.
            EngageBtn.IsEnabled = !_engaging && !_installingWg && gpn.GpnEnabled && !gpn.CountryUnavailable;
            // The tooltip checks the same gates in the same priority as the enable rule, country
            // first, so the reason shown matches the cause.
            EngageBtn.ToolTip = gpn.CountryUnavailable ? "Smart Route isn't available in your country."
                : !gpn.GpnEnabled ? "Smart Route is temporarily paused from our side. Measuring and receipts still work; routing returns automatically — no action needed."
                : WgNoteShown(gpn.WireGuardInstalled, WgInstallAllowedFor(gpn)) ? _engageHint + " The first test installs WireGuard for Windows."
                : _engageHint;

            // A finished test describes the server it was measured against. When that
            // match server has rotated away, the result is retired after two beats.
            if (_showingResult && !engaged && !_engaging
                && TelneVia.Services.ServerEvidence.IsRotatedMatchServer(serverNow, _resultServerIp))
            {
                // Two beats of agreement before retiring: one beat can be a momentary sample.
                if (_staleCandidateIp == serverNow.Ip) _staleTicks++;
                else { _staleCandidateIp = serverNow.Ip; _staleTicks = 1; }
                // Example: server B is seen on beat 1 (count 1) and again on beat 2 (count 2), so
                // the result is retired. If C appears instead on beat 2, the count restarts at 1.
                if (_staleTicks >= 2)
                {
                    _showingResult = false;
                    _resultServerIp = null;
                    _idleRelayCount = -1; // fleet relays back to plain; re-list them next beat
                    _staleCandidateIp = null;
                    _staleTicks = 0;
                }
            }
            else { _staleCandidateIp = null; _staleTicks = 0; }

            // Measure any live destination that hasn't been measured yet — idle, or
            // engaged when the direct path can still be measured from inside the route.
            if (!_measuring && !_engaging && (!engaged || canMeasure) && !string.Equals(serverNow.Ip, _measuredIp, StringComparison.Ordinal))
                DoMeasureAsync(serverNow);

            // Measured but not routed: explain the path in one calm line.
            if (!engaged && !_engaging && !_showingResult && !_showingRevert && !_showingQueued)
            {
                SetStateWord("Ready — direct measured", "CyanBrush");
                HeroTitle.Text = "Direct path measured";
                // _copyModelCf can be null before the first sync. Null takes the measure-first
                // wording.
                SetVerdict(_copyModelCf == true
                    ? "Your direct route is timed. Route my game connects to the nearest relay now and proves it against the live match server."
                    : "Your direct route is timed. Test my route tunnel-tests up to 3 relays (4 when Slipstream predicts a winner) — nothing changes unless one genuinely wins.");
                SetHeroHint(null);
                ResetDeltaPill();
                EnsurePathState(RouteState.Ready, "relay not in path");
            }
            if (engaged && !_engaging && _showingResult && gpn.EngagedWinReason == "connect-first")
            {
                // A connect-first result holds only while its state word is stable; the
                // instant it changes, yield to the live paint below.
                var w = EngagedPaint(gpn).Word;
                // The first engaged beat only records the word (it was null). The result is
                // dropped only when a later beat paints a different word.
                if (_lastEngagedWord != null && _lastEngagedWord != w) { _showingResult = false; _resultServerIp = null; }
                _lastEngagedWord = w;
            }
            else if (!engaged) _lastEngagedWord = null;
            if (engaged && !_engaging && !_showingResult)
            {
                // Show the session's own result only while it describes this destination.
                var sess = gpn.LastSession;
                if (sess != null && sess.Engaged && sess.Server != null
                    && (gpn.Health.ServerIp == "" || string.Equals(gpn.Health.ServerIp, sess.Server.Ip, StringComparison.Ordinal)))
                {
                    ShowResult(sess);
                }
                else
                {
                    var paint = EngagedPaint(gpn);
                    SetStateWord(paint.Word, paint.Key);
                    HeroTitle.Text = "Smart Route active";
                    var engagedName = !string.IsNullOrWhiteSpace(game) ? game : emulator;
                    // The auto-revert wording applies only when auto switching is on and this game
                    // is on the auto list.
                    SetVerdict(paint.Verdict + (gpn.AutoSwitch && gpn.IsAutoGame(engagedName)
                        ? " Auto Smart Route reverts to your direct route when you close the game."
                        : " It's guarded — it reverts by itself if it stops helping, or press Stop."));
                    EnsurePathState(RouteState.Engaged, gpn.EngagedRelay?.City ?? "relay");
                }
            }
        }

        /// <summary>
        /// Switches the page's wording between the connect-first and the measure-first model
        /// for the current game.
        /// </summary>
        private void SyncModelCopy(TelneVia.Services.GpnService gpn, string game)
        {
            bool cf = gpn.ConnectFirstAvailableFor(game);
            // The copy is rewritten only on a model change. During an engage _copyModelCf is not
            // updated, so this repeats every beat until the engage ends.
            if (_copyModelCf == cf) return;
            // An engage in flight keeps the model it started with.
            if (!_engaging) _copyModelCf = cf;
            Header.Subtitle = cf
                ? "Connects first on verified games, then proves it · direct is one click away"
                : "Engages only when it measurably wins · direct is the default";
            // The button label keeps the wording it started with while an engage is in flight.
            if (!_engaging) EngageLabel.Text = cf ? "Route my game" : "Test my route";
            _engageHint = cf
                ? "Connects to your nearest relay now, then measures it against the live match server. Nothing is claimed until it's proven."
                : EngageHintMeasureFirst;
            _relayNoteTip = cf ? RelayNoteTipConnectFirst : RelayNoteTipMeasureFirst;
            // The idle note tooltip is replaced only while the note shows its idle text. Other
            // notes keep their own tooltips.
            if (RelayNote.Text == FleetNoteIdle) RelayNote.ToolTip = _relayNoteTip;
            AutoGamesBtn.ToolTip = cf
                ? "Pick your games once — Smart Route connects at the menu on verified titles, then measures against the live match server and drops the relay only if your direct path is genuinely better. Only titles on our automatic list (anti-cheat that runs on the game's servers) can auto-engage; kernel anti-cheat and unverified games are manual-only, always."
                : "Pick your games once — Smart Route measures when they launch and engages only on a win, then reverts on exit. Only titles on our automatic list (anti-cheat that runs on the game's servers) can auto-engage; kernel anti-cheat and unverified games are manual-only, always.";
            AutoPopupHint.Text = cf
                ? "Connects at the menu on verified titles, proves it in the match, drops it if direct is better. Kernel and unverified games stay manual."
                : "Measures when a chosen game launches, engages only on a win, reverts on exit. Kernel and unverified games stay manual.";
            FooterPledge.ToolTip = cf
                ? "We never touch the game — read-only detection plus a standard WireGuard tunnel, no injection, no kernel driver of ours. Routing is a separate question: publishers can see relayed traffic and set their own rules, so kernel anti-cheat titles are never routed unless you say so. On verified games we connect before the match and prove it during; we say plainly when a route isn't proven, and we drop it when your direct path is genuinely better."
                : "We never touch the game — read-only detection plus a standard WireGuard tunnel, no injection, no kernel driver of ours. Routing is a separate question: publishers can see relayed traffic and set their own rules, so kernel anti-cheat titles are never routed unless you say so. When a relay can't beat your direct path, we stay direct and tell you — and it reverts by itself the moment it stops helping.";
        }

        /// <summary>
        /// One explanation for the routed state by why the relay carries traffic: pinned,
        /// match guard, a quality revert already queued, connect-first, or a measured win.
        /// </summary>
        private static (string Word, string Key, string Sub, string Verdict) EngagedPaint(TelneVia.Services.GpnService gpn)
        {
            var relayCity = gpn.EngagedRelay?.City ?? "relay";
            var win = gpn.EngagedWinReason;
            bool connectFirst = win == "connect-first";
            double gain = gpn.ConnectFirstGainMs;
            // A negative gain means the direct path is faster. NaN means no reading yet and is
            // excluded. A gain of -12.4 is shown as "12 ms better".
            bool pending = connectFirst && gpn.ConnectFirstGainIsLive
                && !double.IsNaN(gain) && gain < 0;
            // Order sets priority. Pinned and match-guard win over any connect-first state. A
            // queued quality revert wins over "behind direct", which wins over "not proven".
            if (win == "forced")
                return ("Routed · pinned, slower", "WarnBrush",
                    $"Routing via {relayCity} — your pick (slower)",
                    "A relay you pinned is carrying this game's traffic (you chose it, though it measured slower).");
            if (win == "match-guard")
                return ("Routed · kept for the match", "WarnBrush",
                    $"Kept {relayCity} — a match started mid-test",
                    "A relay is carrying this game — kept mid-match so it never dropped. It re-optimizes at the next break.");
            if (connectFirst && gpn.RevertQueued && gpn.RevertQueuedIsQuality)
                return ("Routed · worse, reverting at the break", "WarnBrush",
                    $"Routing via {relayCity} — it isn't helping",
                    $"Measured against your live match server, {relayCity} isn't beating your direct path. We won't switch mid-match — that disconnects the game — so we drop you back to direct at the next break.");
            if (pending)
                return ("Routed · behind direct", "WarnBrush",
                    $"{relayCity} is behind your direct path",
                    $"Your direct path is currently measuring {-gain:F0} ms better than this relay. " +
                    "Smart Route keeps the route unless direct wins by 10 ms, so it never flaps mid-session — and it's shopping for a better exit for the next match break. Press Stop to go direct now.");
            if (connectFirst)
                return ("Routed · " + relayCity + ", not proven", "WarnBrush",
                    $"Connected via {relayCity} — proving it during the match",
                    $"A relay is carrying this game — connected before the match, not proven yet. Smart Route is measuring it against the live match server and drops it only if your direct path is genuinely better.");
            // Falls through to a measured win for any other reason, including an empty one.
            return ("Routed · via " + relayCity, "SuccessBrush",
                $"Routing via {relayCity} — measured win", "A relay that measured faster is carrying this game's traffic.");
        }
        private async void RefreshServerAsync(TelneVia.Services.GpnService gpn, string ctx)
        {
            // One detection at a time; overlapping beats skip instead of queuing.
            if (_detectBusy) return;
            _detectBusy = true;
            try
            {
                // DetectServer runs on the thread pool so the UI thread does not wait on it.
                var found = await Task.Run(() => gpn.DetectServer());
                // Keyed to the context the call was made for: a result that lands after the
                // game changed can never masquerade as the new game's server.
                if (IsLoaded) { _lastServer = found; _lastServerCtx = ctx; }
            }
            catch { /* detection is best-effort; the next tick retries */ }
            finally { _detectBusy = false; }
        }
        /// <summary>
        /// Context identity for the server cache: the game and the emulator together, so an
        /// emulator's endpoint never answers for a game that has closed.
        /// </summary>
        private static string ServerCtxKey(string game, string emulator) => game + "\x01" + emulator;

        /// <summary>
        /// The cached server for the current context — or null when the cached entry
        /// belongs to an earlier one.
        /// </summary>
        private DetectedServer ServerForCurrentGame()
        {
            var guardian = MainWindow.Guardian;
            return string.Equals(_lastServerCtx, ServerCtxKey(guardian?.LastDetectedGame, guardian?.LastActiveEmulator), StringComparison.Ordinal) ? _lastServer : null;
        }
        private void SetStateWord(string text, string brushKey)
        {
            StateWord.Text = text;
            Ink(StateDot, Ellipse.FillProperty, brushKey);
            // The dot keeps the state color; the word uses the readable text variant.
            Ink(StateWord, Fg, brushKey switch
            {
                "TextMutedBrush" => "TextDimBrush",
                "WarnBrush" => "WarnTextBrush",
                _ => brushKey,
            });
        }
        /// <summary>
        /// Sets the hero's verdict line; an empty verdict hides it.
        /// </summary>
        private void SetVerdict(string text)
        {
            _verdictFull = text ?? "";
            // Inlines from the idle evidence are cleared before plain text is set, so the two
            // never mix.
            VerdictText.Inlines.Clear();
            VerdictText.Text = _verdictFull;
            VerdictText.Visibility = _verdictFull.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            ApplyVerdictTip();
        }
        /// <summary>The live support line shown in the verdict's tooltip.</summary>
        private void SetHeroHint(string hint)
        {
            _heroHint = hint ?? "";
            ApplyVerdictTip();
        }
        private void ApplyVerdictTip()
        {
            // Joins whichever parts exist. With both empty the tooltip is removed instead of
            // showing an empty popup.
            var tip = _heroHint.Length == 0 ? _verdictFull
                : _verdictFull.Length == 0 ? _heroHint
                : _verdictFull + "\n\n" + _heroHint;
            VerdictText.ToolTip = tip.Length > 0 ? tip : null;
        }
        /// <summary>
        /// The idle hero shows evidence, not a command: one calm line with the newest stored
        /// test — game, when, and the directly measured milliseconds. Silent when nothing has
        /// been measured yet, so a first launch never shows an empty claim.
        /// </summary>
        private void SetIdleEvidence()
        {
            // Reset first: the previous game's tooltip must never stay attached to a
            // line that no longer describes it.
            _verdictFull = "";
            _heroHint = "";
            VerdictText.ToolTip = null;
            // Only a direct test is evidence of direct speed: unconfirmed connect-first
            // receipts never count.
            var r = MainWindow.Gpn?.Receipts?.FirstOrDefault(x => x.DirectMs > 0 && (!x.ConnectFirst || x.ConnectFirstConfirmed));
            VerdictText.Inlines.Clear();
            // With no evidence the line collapses; there is no placeholder claim.
            if (r == null) { VerdictText.Text = ""; VerdictText.Visibility = Visibility.Collapsed; return; }
            var mono = (FontFamily)FindResource("MonoFont");
            var at = r.WhenUtc.ToLocalTime();
            var game = string.IsNullOrWhiteSpace(r.Game) ? "your last session" : r.Game.Trim();
            VerdictText.Inlines.Add(new Run("Last measured: " + game + " "));
            // A measurement from today shows its time, for example "14:05". Older ones show only a
            // date like "Mar 3".
            if (at.Date == DateTime.Now.Date) VerdictText.Inlines.Add(new Run(at.ToString("HH:mm")) { FontFamily = mono });
            else VerdictText.Inlines.Add(new Run(at.ToString("MMM d")));
            VerdictText.Inlines.Add(new Run(" · "));
            VerdictText.Inlines.Add(new Run($"{r.DirectMs:F0}") { FontFamily = mono });
            // Only a TCP measurement is marked; any other method adds nothing.
            VerdictText.Inlines.Add(new Run(" ms direct" + (string.Equals(r.Method, "TCP", StringComparison.OrdinalIgnoreCase) ? " · TCP" : "")));
            VerdictText.Visibility = Visibility.Visible;
        }
        private void SetIdleHero()
        {
            SetStateWord("Watching", "TextMutedBrush");
            HeroTitle.Text = "Waiting for your game";
            SetIdleEvidence();
            SetDirectReading("—", "TextMutedBrush");
            SubDirect.Text = "";
            ClearVitals();
            MethodChip.Visibility = Visibility.Collapsed;
            ResetDeltaPill();
            EnsurePathState(RouteState.Idle, "relay not in path");
        }

        /// <summary>Direct reading only (result vs live look share this).</summary>
        private void SetDirectReading(string value, string brushKey)
        {
            LegDirectMs.Text = value + " ms";
            Ink(LegDirectMs, Fg, brushKey);
        }

        private void SetServerCaption(DetectedServer server)
        {
            if (server == null)
            {
                if (ServerText.Text != "Server") { ServerText.Text = "Server"; ServerText.ToolTip = null; }
                return;
            }
            // Any source other than the two named ones is shown as MAP.
            var badge = server.Source == ServerDetectSource.UdpFlow ? "UDP"
                : server.Source == ServerDetectSource.TcpControl ? "TCP"
                : "MAP";
            // Plain words behind the chip: how the server was found, and for a held
            // match server that the result shown was measured against it.
            string explain = server.SeenUtc.HasValue
                ? "your last match server, found from the game's UDP traffic while that match was on — the result shown was measured against it"
                : badge == "UDP" ? "found from the game's live UDP traffic"
                : badge == "TCP" ? "found from the game's TCP connection"
                : "taken from the game's profile";
            ServerText.Text = "Server · " + badge;
            // The tooltip carries the full address and explanation; the caption itself only names
            // the source.
            ServerText.ToolTip = $"{server.Display} — {explain}";
        }

        /// <summary>
        /// The server the caption shows under the session. Normally the live detection;
        /// while a finished result is on screen and not engaged, the server it was measured
        /// against is kept when it carries its capture time and still matches the result.
        /// </summary>
        private DetectedServer CaptionServer(DetectedServer live, bool engaged)
            => !engaged && _showingResult && _resultServer is { } r
               && r.SeenUtc.HasValue && string.Equals(r.Ip, _resultServerIp, StringComparison.Ordinal)
                ? r : live;

        /// <summary>
        /// The hero's literal connection picture. Lines, packets, node strokes and the state
        /// color all change together, so the reading never contradicts itself.
        /// </summary>
        private void EnsurePathState(RouteState st, string relayCaption)
        {
            // Only re-assert the picture when the state or the caption actually changed.
            if (_pathState == st && _pathCaption == relayCaption) return;
            ApplyPathState(st, relayCaption: relayCaption);
        }

        /// <summary>Freezes the collection and returns it.</summary>
        private static DoubleCollection Frozen(DoubleCollection d)
        {
            d.Freeze();
            return d;
        }

        private void ApplyPathState(RouteState st, string legA = "", string legB = "", string relayCaption = "")
        {
            _pathState = st;
            _pathCaption = relayCaption;
            bool live = st is RouteState.Testing or RouteState.Engaged;
            // Only a proven win reason paints the engaged picture in the success color. Unproven
            // engagement is shown in the warning color.
            bool proven = st == RouteState.Engaged && GpnReceipt.IsProvenWinReason(MainWindow.Gpn?.EngagedWinReason ?? "");
            var stateKey = st switch
            {
                RouteState.Ready or RouteState.Testing => "CyanBrush",
                RouteState.Engaged => proven ? "SuccessBrush" : "WarnBrush",
                RouteState.Blocked => "WarnBrush",
                _ => "BorderStrongBrush",
            };
            // Warning legs use the readable text variant, as the state word does.
            var legColor = stateKey == "WarnBrush" ? "WarnTextBrush" : stateKey;
            Ink(LegDirect, Shape.StrokeProperty, live ? "BorderStrongBrush" : stateKey);
            // While traffic is relayed, the direct leg is drawn dashed and muted, and the relay
            // legs solid.
            LegDirect.StrokeDashArray = live ? DirectDash : null;
            Ink(LegA, Shape.StrokeProperty, live ? stateKey : "BorderStrongBrush");
            Ink(LegB, Shape.StrokeProperty, live ? stateKey : "BorderStrongBrush");
            LegA.StrokeThickness = LegB.StrokeThickness = live ? 2 : 1.5;
            LegA.StrokeDashArray = LegB.StrokeDashArray = live ? null : LegDash;
            LegAMs.Text = live ? legA : "";
            LegBMs.Text = live ? legB : "";
            Ink(LegAMs, Fg, live ? legColor : "TextMutedBrush");
            Ink(LegBMs, Fg, live ? legColor : "TextMutedBrush");
            Ink(NodeRelay, Shape.StrokeProperty, live ? stateKey : "BorderStrongBrush");
            // A new dash collection is created on each non-live call.
            NodeRelay.StrokeDashArray = live ? null : new DoubleCollection { 2, 2 };
            Ink(NodeRelay, Shape.FillProperty, live ? "SurfaceRaisedBrush" : "SurfaceBrush");
            Ink(NodeRelayIcon, Fg, live ? "TextBrightBrush" : "TextMutedBrush");
            MapRelay.Text = relayCaption;
            // Only captions over 40 characters get a tooltip, for when the map label is truncated.
            MapRelay.ToolTip = relayCaption.Length > 40 ? relayCaption : null; // untruncated on hover
            Ink(MapRelay, Fg, live || st == RouteState.Blocked ? legColor : "TextMutedBrush");
            MapRelay.FontWeight = live ? FontWeights.SemiBold : FontWeights.Normal;
            var nodeStroke = st switch
            {
                RouteState.Ready or RouteState.Testing => "CyanBrush",
                RouteState.Engaged => stateKey,
                // Idle and blocked: quiet strokes, no chrome.
                _ => "BorderStrongBrush",
            };
            Ink(NodeYou, Shape.StrokeProperty, nodeStroke);
            Ink(NodeServer, Shape.StrokeProperty, nodeStroke);
            if (live) StartPackets(stateKey); else StopPackets();
        }

        // ---- packets, on the relayed path only ----

        private void StartPackets(string fillKey)
        {
            _packetBrush = fillKey;
            _packetsWanted = true;
            // Off screen, only the wish and the brush are recorded; the animations start later.
            if (!IsVisible) return;
            Ink(PacketA, Shape.FillProperty, fillKey);
            Ink(PacketB, Shape.FillProperty, fillKey);
            PacketA.Opacity = 1;
            // Different opacities keep the two packets apart visually when they overlap.
            PacketB.Opacity = 0.8;
            PacketAMove.BeginAnimation(TranslateTransform.XProperty, PacketTrack(0, PacketViaX, PacketEndX, 0));
            PacketAMove.BeginAnimation(TranslateTransform.YProperty, PacketTrack(0, PacketViaY, 0, 0));
            // The 0.85 s offset is half of the 1.7 s cycle, so packet B trails A by half a lap.
            PacketBMove.BeginAnimation(TranslateTransform.XProperty, PacketTrack(0, PacketViaX, PacketEndX, 0.85));
            PacketBMove.BeginAnimation(TranslateTransform.YProperty, PacketTrack(0, PacketViaY, 0, 0.85));
        }

        /// <summary>
        /// Leg 1 → relay at the midpoint → leg 2, then repeat — a packet's life on the path.
        /// Capped at 30 fps.
        /// </summary>
        private static DoubleAnimationUsingKeyFrames PacketTrack(double from, double via, double to, double beginSeconds)
        {
            var track = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(1.7),
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(beginSeconds),
            };
            track.KeyFrames.Add(new LinearDoubleKeyFrame(from, KeyTime.FromPercent(0)));
            // X runs 0 → via → end while Y runs 0 → via → 0. The packet bends through the relay at
            // the midpoint and returns to the baseline at the server.
            track.KeyFrames.Add(new LinearDoubleKeyFrame(via, KeyTime.FromPercent(0.5)));
            track.KeyFrames.Add(new LinearDoubleKeyFrame(to, KeyTime.FromPercent(1)));
            // 30 fps lowers rendering cost for a decorative loop that repeats forever.
            Timeline.SetDesiredFrameRate(track, 30);
            return track;
        }

        private void StopPackets()
        {
            // The wish is cleared first, so a deferred start cannot revive the packets.
            _packetsWanted = false;
            ClearPacketAnimations();
        }
    }
}
