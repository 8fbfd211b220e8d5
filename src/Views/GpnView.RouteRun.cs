using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using TelneVia.Services;
using TelneVia.Models;
using TelneVia.Controls;

namespace TelneVia.Views
{
    public partial class GpnView : UserControl, IFixedCanvasPage, IPageCleanup
    {
        private async Task RunRouteAsync(bool force)
        {
            // Re-entry guard. A second click while a test runs, or while WireGuard installs, must
            // not start a parallel run on the same card.
            if (!IsLoaded || _engaging || _installingWg)
            {
                return;
            }
            var gpn = MainWindow.Gpn;
            // Detect with the current game's preference first, then fall back to
            // the general detection.
            DetectedServer server = ServerForCurrentGame() ?? gpn?.DetectServer();
            if (gpn == null || server == null)
            {
                return;
            }
            // The entitlement check runs before any prompt, so a refused account never sees the
            // anti-cheat or install dialogs.
            if (PaintEntitlementRefusal(gpn))
            {
                return;
            }
            var guardian = MainWindow.Guardian;
            var gameName = guardian?.LastDetectedGame ?? guardian?.LastActiveEmulator;
            var opts = new GpnRunOptions
            {
                PinRelayId = gpn.GetPinnedRelayId(gameName),
                ForceEngageLosing = force
            };
            // The live game decides what Smart Route automatically does for it.
            var policy = gpn.Games.Decide(gameName);
            // Blocked titles stop before any measurement. _showingRevert keeps later repaints from
            // overwriting this message.
            if (policy == GpnAutoPolicy.Blocked)
            {
                SetStateWord("Off for this game", "TextMutedBrush");
                HeroTitle.Text = "Routing is off for this game";
                SetVerdict("Smart Route is disabled for this game.");
                SetHeroHint(null);
                _showingRevert = true;
                return;
            }
            if (policy == GpnAutoPolicy.ManualOnly)
            {
                // Manual-only titles need an explicit confirmation whose wording
                // matches what the catalog knows about their anti-cheat.
                var profile = gpn.Games.Resolve(gameName);
                var publisher = profile?.Game ?? "";
                var ac = profile?.AntiCheatName ?? "";
                // The catalog's game name is preferred. With no profile and a blank detected name,
                // the dialog says "This game".
                var name = publisher.Length > 0 ? publisher
                         : string.IsNullOrWhiteSpace(gameName) ? "This game" : gameName;
                var kernel = profile?.AntiCheatClass == "kernel";
                // Classified but not kernel: not in the automatic set, yet its anti-cheat is known.
                var acClassified = profile != null
                    && (profile.AntiCheatClass == "none" || profile.AntiCheatClass == "server");
                // A null profile, or a class other than kernel, none or server, lands here. That
                // gets the catalog-gap wording rather than a warning.
                var unmapped = !kernel && !acClassified;
                var warn = unmapped
                    ? "We haven't checked what anti-cheat “" + name + "” uses.\n\nThat's a gap in our catalog, not something we found in the game — it only means we can't tell you it's safe to route, so we won't do it for you. Smart Route uses a standard WireGuard adapter (no injection, no game hooks), and you can engage manually if you accept that.\n\nEngage manually?"
                    : acClassified
                        ? "“" + name + "” isn't on our automatic-routing list yet.\n\nWe know which anti-cheat it uses and it isn't kernel-level, but the title is still held to manual routing. Smart Route uses a standard WireGuard adapter (no injection, no game hooks). You can engage manually if you accept that.\n\nEngage manually?"
                        : string.Concat(
                            $"⚠ {name} uses a kernel anti-cheat{(ac == "" ? "" : " (" + ac + ")")}.\n\n",
                            "Routing its traffic through a datacenter relay may violate the game's Terms of Service and could flag your account. Smart Route never touches the game itself (standard VPN adapter, no injection), but we recommend NOT using it with this game.\n\nEngage anyway?");
                // Cancel is the default result. Closing the dialog, or pressing Escape, therefore
                // never grants consent.
                var choice = MessageBox.Show(warn, "Smart Route — confirm", MessageBoxButton.OKCancel,
                    kernel ? MessageBoxImage.Warning : MessageBoxImage.Question, MessageBoxResult.Cancel);
                if (choice != MessageBoxResult.OK)
                {
                    return;
                }
                // Consent is recorded only after an explicit OK, and only for manual-only titles.
                opts.ManualConsent = true;
            }
            // WireGuard isn't installed yet: get a clear yes before installing it.
            if (!gpn.WireGuardInstalled)
            {
                // Unlike the anti-cheat prompt, this one defaults to OK.
                if (MessageBox.Show(FirstUseInstallPrompt, "Smart Route — install WireGuard",
                        MessageBoxButton.OKCancel, MessageBoxImage.Question,
                        MessageBoxResult.OK) != MessageBoxResult.OK)
                {
                    return;
                }
                if (!await InstallWireGuardWithProgressAsync(gpn))
                {
                    // If the user navigated away while the installer was up,
                    // don't write the failure receipt into a page that's no longer shown.
                    if (!IsLoaded)
                    {
                        return;
                    }
                    // The install may have failed because the entitlement was refused while it
                    // ran. That refusal wins over the generic install-failure receipt.
                    if (PaintEntitlementRefusal(gpn))
                    {
                        return;
                    }
                    SetStateWord("Direct", "TextMutedBrush");
                    HeroTitle.Text = "WireGuard didn't install";
                    ResetDeltaPill();
                    SetVerdict("Smart Route needs WireGuard for Windows, and the install didn't finish — nothing was tested and your traffic stayed direct. The reason is under the button; you can retry or install it manually.");
                    SetHeroHint(null);
                    // This flag tells later painting that the failure reason sits under the
                    // button. It is cleared once a run actually starts.
                    _wgFailureOnHero = true;
                    _showingRevert = true;
                    return;
                }
                // Re-detect the server now that WireGuard is in place.
                server = ServerForCurrentGame() ?? gpn.DetectServer();
                if (server == null)
                {
                    return;
                }
            }
            _lastRunPinned = !string.IsNullOrEmpty(opts.PinRelayId);
            _showingRevert = false;
            _wgFailureOnHero = false;
            // Connect-first (unless forced) brings the relay up before measuring it.
            var instant = gpn.ConnectFirstAvailableFor(gameName) && !force;
            _engaging = true;
            EngageBtn.IsEnabled = false;
            EngageLabel.Text = instant ? "Connecting…" : "Testing…";
            EngageBtn.Visibility = Visibility.Collapsed;
            SetForceEngage(false);
            CloseFlyouts();

            // Name the pinned relay, or the relay with the lowest fresh idle ping;
            // with nothing measured yet, a clearly-labeled estimate.
            var nearest = _lastRunPinned
                ? gpn.KnownRelays.FirstOrDefault(r => r.Id == opts.PinRelayId)?.City ?? "pinned relay"
                : NearestIdleRelayCity(gpn);
            // Maps the sentinel from NearestIdleRelay to sentence-case text for the hero line. Any
            // other value is a real city name and is shown as is.
            var relayCity = nearest == "NEAREST RELAY" ? "nearest relay" : nearest;
            SetStateWord(instant ? "Connecting" : "Measuring", "CyanBrush");
            HeroTitle.Text = instant
                ? "Connecting via " + relayCity + "…"
                : "Testing your route…";
            SetVerdict(instant
                ? "Bringing up your relay now, before the match starts — so your match server is born inside the route and never switches mid-game. The proof comes next: we measure it against the live match server."
                : (_lastRunPinned
                    ? "Measuring your direct path, then your pinned relay's full route. Your traffic hasn't moved yet."
                    : "Measuring your direct path, then the best relay's full route to the server. Your traffic hasn't moved yet."));
            SetHeroHint(null);
            // This is looked up by city, not relay id, so it yields "" for the "pinned relay" and
            // "nearest relay" labels.
            var idlePing = TryIdlePing(gpn, relayCity);
            ApplyPathState(RouteState.Testing, idlePing, instant ? "connecting…" : "measuring…",
                instant ? relayCity + " · bringing the tunnel up" : relayCity + " · tunnel-testing");
            var who = string.IsNullOrWhiteSpace(gameName) ? "this session" : gameName;
            PendingText.Text = instant
                ? who + " · connecting via " + relayCity + "…"
                : who + " · direct measured · tunnel-testing " + relayCity + "…";
            PendingRow.Visibility = Visibility.Visible;
            // Bring the receipts block in line with the testing state right away.
            RenderReceipts();

            try
            {
                GpnSession r;
                try
                {
                    r = await gpn.RunRouteAsync(server, opts);
                    // A detached page gets no result painted. The finally block below still runs
                    // and resets the engage state.
                    if (!IsLoaded) return;
                    // The result is painted later through the dispatcher, after finally has
                    // restored the button and receipts.
                    Dispatcher.BeginInvoke(new Action(() => ShowResult(r)));
                    return;
                }
                catch
                {
                    // A broken run must never strand the card on "Testing your route…"
                    // — say what happened and leave the route untouched.
                    SetStateWord("Direct — test failed", "WarnBrush");
                    HeroTitle.Text = "Test failed — staying direct";
                    SetVerdict("Smart Route hit an error — staying direct.");
                    SetHeroHint(null);
                    // Not a stale receipt from the last attempt: nothing more was measured this run.
                    ResetDeltaPill();
                    _showingRevert = true;
                    // The test failed, so no relay is in the traffic path. The path fill goes back
                    // to Ready with blank readings.
                    ApplyPathState(RouteState.Ready, "", "", "relay not in path");
                    return;
                }
            }
            finally
            {
                // Always restore the card — including when the user navigated away
                // mid-test, so the page never reappears frozen on "Testing…".
                _engaging = false;
                // The label is read again here, since the connect-first availability can differ
                // from when the run began.
                EngageLabel.Text = gpn.ConnectFirstAvailableFor(gameName) ? "Route my game" : "Test my route";
                EngageBtn.IsEnabled = true;
                PendingRow.Visibility = Visibility.Collapsed;
                // Re-run the receipts block now that the card is in its resting state.
                RenderReceipts();
            }
        }

        /// <summary>The nearest live relay city from the idle probe, or a
        /// labeled estimate when nothing has been measured yet.</summary>
        private string NearestIdleRelayCity(GpnService gpn)
        {
            return NearestIdleRelay(gpn).City;
        }

        /// <summary>The fresh idle probe with the lowest round trip, or the estimate
        /// label with ms=-1.</summary>
        private (string City, double Ms) NearestIdleRelay(GpnService gpn)
        {
            // This literal is a sentinel as well as a label. RunRouteAsync compares against it to
            // swap in the lowercase wording, so the two strings must stay identical.
            var best = "NEAREST RELAY";
            var bestMs = double.MaxValue;
            lock (_idlePings)
            {
                foreach (var relay in gpn.KnownRelays)
                {
                    // Only pings younger than IdlePingTtl count. A stale reading never names the
                    // nearest relay, even when it is the lowest number held.
                    if (_idlePings.TryGetValue(relay.Id, out var ping)
                        && DateTime.UtcNow - ping.At < IdlePingTtl
                        && ping.Ms < bestMs)
                    {
                        bestMs = ping.Ms;
                        best = relay.City;
                    }
                }
            }
            // -1 marks "nothing fresh measured". Callers must check for it before treating Ms as a
            // round trip, because double.MaxValue never leaves this method.
            return (best, bestMs == double.MaxValue ? -1 : bestMs);
        }

        /// <summary>The fresh idle measurement for this exact city. Empty when unknown.</summary>
        private string TryIdlePing(GpnService gpn, string city)
        {
            lock (_idlePings)
            {
                foreach (var relay in gpn.KnownRelays)
                {
                    // The city match ignores case, and the first fresh relay in that city wins.
                    // With two relays in one city, the ping shown may not be the lowest.
                    if (string.Equals(relay.City, city, StringComparison.OrdinalIgnoreCase)
                        && _idlePings.TryGetValue(relay.Id, out var ping)
                        && DateTime.UtcNow - ping.At < IdlePingTtl)
                    {
                        return $"~{ping.Ms:F0} ms";
                    }
                }
            }
            return "";
        }

        // Receipts, hero, path and buttons go back to the direct state — the previous
        // session's numbers never stick around.
        private async void Disengage_Click(object sender, RoutedEventArgs e)
        {
            // A navigation during the round trip would touch detached controls.
            if (!IsLoaded)
            {
                return;
            }
            var gpn = MainWindow.Gpn;
            if (gpn == null)
            {
                return;
            }
            // Explicit stop is an intent: do not auto-engage again for this game.
            gpn.SuppressAutoForCurrentGame();
            DisengageBtn.IsEnabled = false;
            try { await gpn.DisengageAsync(); } catch { }
            finally { DisengageBtn.IsEnabled = true; }
            // The await can outlast the page, so IsLoaded is checked again before touching
            // controls.
            if (!IsLoaded)
            {
                return;
            }
            DisengageBtn.Visibility = Visibility.Collapsed;
            EngageBtn.Visibility = Visibility.Visible;
            HealthStrip.Visibility = Visibility.Collapsed;
            _showingResult = false;
            _showingRevert = false;
            _showingQueued = false;
            // -1 forces the idle relay count to be recomputed on the next repaint.
            _idleRelayCount = -1;
            _resultServerIp = null;
            SetStateWord("Direct", "TextMutedBrush");
            HeroTitle.Text = "Stopped — back to direct";
            ResetDeltaPill();
            ResetQualityToPendingDirect();
            SetVerdict("Stopped. You're back on your direct route.");
            SetHeroHint(null);
            AddActivity("You stopped Smart Route — back on your direct route.", "TextMutedBrush");
            ApplyPathState(RouteState.Ready, "", "", "relay not in path");
        }

        /// <summary>Paint the real result: hero title, verdict line, receipts, and the
        /// path fill. Whether a result counts as a proven win comes from GpnReceipt;
        /// the sentence is the engine's Verdict.</summary>
        private void ShowResult(GpnSession r)
        {
            _showingResult = true;
            _showingRevert = false;
            _resultServerIp = r.Server?.Ip;
            _resultServer = r.Server;

            // No switch happens mid-match. The card shows held-or-queued instead of a verdict. The
            // result flags are cleared and _showingQueued set, so later ticks repaint from the
            // live session and not from this snapshot.
            if (r.QueuedForBoundary)
            {
                var gpn = MainWindow.Gpn;
                var heldNow = gpn?.EngagedNow ?? false;
                // A held route counts as earned only when its engaged reason is a proven win.
                var heldEarned = heldNow && GpnReceipt.IsProvenWinReason(gpn?.EngagedWinReason ?? "");
                SetStateWord(
                    heldNow ? "Routed · holding" : "Queued · match in progress",
                    heldNow ? (heldEarned ? "SuccessBrush" : "WarnBrush") : "CyanBrush");
                HeroTitle.Text = heldNow ? "Holding — re-test at the break" : "Engages at the match break";
                if (r.Direct != null && r.Direct.Reachable)
                {
                    SetDirectReading($"{r.Direct.MedianMs:F0}", "TextBrush");
                    MethodChipText.Text = r.Direct.MethodLabel;
                    MethodChip.Visibility = r.Direct.MethodLabel == "TCP" ? Visibility.Visible : Visibility.Collapsed;
                }
                ResetDeltaPill();
                ApplyPathState(
                    heldNow ? RouteState.Engaged : RouteState.Ready,
                    "",
                    "", heldNow
                        ? (gpn?.EngagedRelay?.City ?? "relay")
                        : "no switch mid-match");
                SetVerdict(r.Verdict);
                SetHeroHint("Smart Route never switches your traffic mid-match — that would disconnect the game.");
                // Keep every later repaint on the live path, and keep re-ticking.
                _showingResult = false;
                _showingRevert = false;
                _showingQueued = true;
                _queuedSessionRef = gpn?.LastSession;
                _queuedWasEngaged = heldNow;
                return;
            }

            // Blocked: every tested relay unreachable although a tunnel came up.
            var blocked = !r.Engaged
                          && r.Relays != null && r.Relays.Any(x => x.Tested)
                          && r.Relays.Where(x => x.Tested).All(x => !x.Reachable)
                          && r.Relays.Any(x => x.TunnelUp);
            var directReached = r.Direct != null && r.Direct.Reachable;
            var proven = GpnReceipt.IsProvenWinReason(r.WinReason);
            // A connect-first route that has measured slower than direct so far.
            var slowerSoFar = r.WinReason == "connect-first" && directReached
                && r.Relayed != null && r.Relayed.Reachable
                && r.Relayed.MedianMs > r.Direct.MedianMs;
            // Engaged = an actual route was applied, including a forced-slower
            // relay (the user chose it).
            if (r.Engaged)
            {
                // Any engaged result whose reason is not a proven win is shown in warning colour.
                // That includes forced, match-guard and connect-first.
                SetStateWord(r.WinReason == "forced"
                    ? "Routed · pinned, slower"
                    : (r.WinReason == "match-guard"
                        ? "Routed · kept for the match"
                        : (r.WinReason == "connect-first"
                        ? "Routed · " + r.Relay.City + ", not proven"
                        : "Routed · via " + r.Relay.City)),
                    (!proven) ? "WarnBrush" : "SuccessBrush");
            }
            else if (r.DirectShortest)
            {
                SetStateWord("Direct — already shortest", "CyanBrush");
            }
            else if (r.PinTooFar)
            {
                SetStateWord("Direct — pinned relay too far", "CyanBrush");
            }
            else if (r.AwaitingMatch)
            {
                SetStateWord("Direct — waiting for a match", "TextMutedBrush");
            }
            else if (blocked)
            {
                SetStateWord("Blocked — stayed direct", "WarnBrush");
            }
            else
            {
                // "Direct — won" needs a reachable direct path and at least one reachable tested
                // relay. Without a usable comparison it is plain "Direct".
                var directWon = directReached && r.Relays != null && r.Relays.Any(x => x.Tested && x.Reachable);
                SetStateWord(directWon ? "Direct — won" : "Direct", directWon ? "CyanBrush" : "TextMutedBrush");
            }

            var relayUseful = r.Relays != null && r.Relays.Any(x => x.Tested && x.Reachable);
            HeroTitle.Text = r.Engaged
                ? (r.WinReason == "forced" ? "Pinned " + r.Relay.City + " — slower"
                    : r.WinReason == "match-guard" ? "Kept " + r.Relay.City + " for the match"
                    : slowerSoFar ? "Via " + r.Relay.City + " — slower so far"
                    : r.WinReason == "connect-first" ? "Via " + r.Relay.City + " — not proven yet"
                    : "Via " + r.Relay.City + " — measured win")
                : r.DirectShortest ? "Direct is already shortest"
                : r.PinTooFar ? "Your pinned relay is too far"
                : r.AwaitingMatch ? "Play a match first"
                : blocked ? "Relay tests blocked on this PC"
                : r.Relay != null ? "Best route via " + r.Relay.City
                : (!directReached) ? "Couldn't measure your route"
                : (r.Relays == null || r.Relays.Count == 0) ? "Staying direct"
                : relayUseful ? "Direct is fastest for you"
                : "Couldn't test — staying direct";

            // When engaged, the direct reading is muted because traffic no longer takes that path.
            SetDirectReading(r.Direct != null && r.Direct.Reachable ? $"{r.Direct.MedianMs:F0}" : "—", r.Engaged ? "TextMutedBrush" : "TextBrush");
            // When another VPN's tunnel carried the probes, say so.
            SubDirect.Text = r.OtherVpn != ""
                ? "VPN detour included · " + r.OtherVpn
                : "your ISP's route";
            SubDirect.ToolTip = r.OtherVpn != ""
                ? "Measured through " + r.OtherVpn + " — this number includes that VPN's detour." : null;

            var relayedUp = r.Relayed != null && r.Relayed.Reachable;
            SetVerdict(r.Verdict);
            SetHeroHint(r.Hint);

            // The measurement-method chip shows only for TCP. Painted from the Direct block.
            if (r.Direct != null && r.Direct.Reachable)
            {
                MethodChipText.Text = r.Direct.MethodLabel;
                MethodChip.Visibility = r.Direct.MethodLabel == "TCP" ? Visibility.Visible : Visibility.Collapsed;
            }

            // Gain receipt: only on an engaged, proven win.
            if (r.Engaged && proven && r.Direct != null && r.Relayed != null
                && r.Direct.Reachable && r.Direct.MedianMs > 0)
            {
                // Saved time is the direct median minus the relayed median. Example: direct 80 ms
                // and relayed 60 ms gives 20 ms saved, and 20 / 80 rounds to 25%. The
                // Direct.MedianMs > 0 guard keeps the percentage from dividing by zero.
                var savedMs = r.Direct.MedianMs - r.Relayed.MedianMs;
                var savedPct = (int)Math.Round(savedMs / r.Direct.MedianMs * 100.0);
                // A proven win can still measure no faster, giving zero or negative savings. That
                // case clears the pill instead of showing a minus sign on a loss.
                if (savedMs > 0)
                {
                    GainVal.Text = $"−{savedMs:F0} ms (−{savedPct}%)";
                    Ink(GainVal, Fg, "SuccessBrush");
                    GainBox.Visibility = Visibility.Visible;
                }
                else
                {
                    ResetDeltaPill();
                }
            }
            else
            {
                ResetDeltaPill();
            }

            if (r.Engaged && r.Relay != null)
            {
                DisengageBtn.Visibility = Visibility.Visible;
                EngageBtn.Visibility = Visibility.Collapsed;
                SetForceEngage(false);
                // The hop comes from the relay's row in the tested list. It is -1 when that relay
                // has no row, and then both path labels stay blank.
                var endpointMs = r.Relays?.FirstOrDefault(x => x.Id == r.Relay.Id)?.EndpointMs ?? -1;
                var hopText = endpointMs >= 0 ? $"~{endpointMs:F0} ms" : "";
                // The tunnel leg is the relayed median minus the client-to-relay hop, floored at
                // zero. Example: relayed 62 ms with a 15 ms hop shows ~47 ms. A hop longer than
                // the whole relayed median shows ~0 ms, not a negative leg.
                var tunnelText = endpointMs >= 0 && relayedUp ? $"~{Math.Max(0, r.Relayed.MedianMs - endpointMs):F0} ms" : "";
                ApplyPathState(RouteState.Engaged, hopText, tunnelText,
                    relayedUp ? $"{r.Relay.City} · {r.Relayed.MedianMs:F0} ms" : r.Relay.City);
            }
            else
            {
                EngageBtn.Visibility = Visibility.Visible;
                // Force-engage is offered only after a pinned run whose relayed path was reachable
                // but did not engage.
                SetForceEngage(_lastRunPinned && relayedUp);
                var relayWay = blocked
                    ? "relay tunnels connected — probes blocked locally"
                    : (relayedUp && r.Relay != null)
                        ? $"{r.Relay.City} tested · {r.Relayed.MedianMs:F0} ms"
                        : "relay not in path";
                ApplyPathState(blocked ? RouteState.Blocked : RouteState.Ready, "", "", relayWay);
            }

            PopulateRelays(r);

            // Vitals come from the path the traffic is actually on.
            {
                // An engaged route reads vitals from the relayed sample, otherwise from the direct
                // one. An unreachable sample leaves the previous vitals in place.
                var crashSample = r.Engaged ? r.Relayed : r.Direct;
                if (crashSample != null && crashSample.Reachable)
                {
                    PaintVitals(crashSample);
                }
            }
        }

        /// <summary>No live measurement exists yet — the rows come from the relay list
        /// our server serves. A relay without a fresh idle ping shows no number
        /// (a muted em-dash), never a made-up one.</summary>
        private void PopulateRelaysIdle(IReadOnlyList<RelayInfo> relays)
        {
            RelayList.Children.Clear();
            _fleetSession = null;
            RelayNote.Text = FleetNoteIdle;
            RelayNote.ToolTip = _relayNoteTip;
            UpdateFleetHead(relays);
            if (relays == null || relays.Count == 0)
            {
                LayoutFleetRows();
                return;
            }
            var pinned = MainWindow.Gpn?.GetPinnedRelayId(_autoListGame);
            // Any relay flagged stale switches freshness checks for the whole list into
            // server-verified mode. That is why this is computed once, before the loop.
            var serverVerified = relays.Any(r => r.IsHeartbeatStale);
            var rows = new List<(RelayInfo Relay, bool Fresh, double Ms)>();
            foreach (var relay in relays)
            {
                if (relay == null)
                {
                    continue;
                }
                var fresh = GpnService.HeartbeatFresh(relay, serverVerified);
                (double Ms, DateTime At) ping;
                bool hasPing;
                lock (_idlePings)
                {
                    // The lookup happens under the lock. The probe writes _idlePings from
                    // elsewhere.
                    hasPing = _idlePings.TryGetValue(relay.Id, out ping) && DateTime.UtcNow - ping.At < IdlePingTtl;
                }
                rows.Add((relay, fresh, hasPing ? ping.Ms : -1));
            }
            // Bars scale against the slowest fresh, measured relay. DefaultIfEmpty(0) avoids an
            // empty Max, and a zero max draws no bars (-1).
            var maxMs = rows.Where(x => x.Fresh && x.Ms >= 0).Select(x => x.Ms).DefaultIfEmpty(0).Max();
            // Rows sort by freshness, then by ping. Fresh with a ping comes first, then fresh
            // without one, then quiet relays. Unmeasured rows carry -1, so they lead within their
            // group.
            foreach (var row in rows.OrderBy(x => x.Fresh ? (x.Ms >= 0 ? 0 : 1) : 2).ThenBy(x => x.Ms))
            {
                var pick = pinned != null && pinned == row.Relay.Id;
                var sub = row.Fresh
                    ? row.Relay.City + (string.IsNullOrWhiteSpace(row.Relay.Region) ? "" : " · " + row.Relay.Region) + " · live"
                    : "Relay quiet — no recent check-in";
                RelayList.Children.Add(FleetRow(row.Relay.Id, row.Relay.City,
                    row.Fresh && row.Ms >= 0 ? $"{row.Ms:F0}" : "—",
                    row.Fresh && row.Ms >= 0 && maxMs > 0 ? (row.Ms / maxMs) : -1,
                    row.Fresh, pick, null, sub, null));
            }
            LayoutFleetRows();
        }

        /// <summary>Fill the Relays card's count text: the live count, or why there
        /// is no list (still loading, not offered in this country, or unavailable).</summary>
        private void UpdateFleetHead(IReadOnlyList<RelayInfo> relays)
        {
            if (relays == null || relays.Count == 0)
            {
                var blocked = MainWindow.Gpn?.CountryUnavailable == true;
                // The first branch covers the fetch not having finished, so an empty list is not
                // yet reported as unavailable.
                RelayHeadNote.Text = !_fleetFetchDone ? "fleet loading"
                    : blocked ? "not offered here"
                    : "fleet unavailable";
                RelayHeadNote.ToolTip = !_fleetFetchDone ? null
                    : blocked ? "Smart Route isn't available in your country."
                    : "Couldn't load the relay list from our servers. Measuring your direct path still works.";
                SyncFleetEmpty();
                return;
            }
            RelayHeadNote.ToolTip = null;
            // Null entries are left out of the total so it matches the rows actually built.
            RelayHeadNote.Text = $"{LiveRelayCount(relays)} of {relays.Count(r => r != null)} live";
        }
    }
}
