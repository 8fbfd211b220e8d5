/*
 * Holds the entitlement checks, per-game settings and session bookkeeping for relay routing, and
 * runs an auto engine that watches the detected game and decides whether to probe, queue or start
 * a route test. The constructor starts deferred initialization on the thread pool. That step loads
 * config and receipts, tears down any tunnel left from an earlier run, and starts the auto engine
 * if auto switching is on. AutoTick fires on a timer and is kept to one run at a time by an
 * interlocked flag; it reads detection state from the main window's guardian service, then calls
 * the detection, run and disengage methods. Per-game collections are reached through GameKey and
 * guarded by _cfgLock, so suffix and case variants of one game share an entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TelneVia.Models;

namespace TelneVia.Services
{
    public sealed partial class GpnService : IDisposable
    {
        const int ApiTimeoutSeconds = 12;
        const int PendingReleaseWaitMs = 13000;

        (string priv, string pub)? _keypair;
        RelayInfo _engagedRelay;
        DetectedServer _engagedServer;
        List<string> _engagedCidrs;
        bool _connectFirstCovered;           // a CIDR route is live right now
        MatchScope.Frozen _engagedScope;
        int _scopeFollows;
        bool _gpnFreeForPro;
        bool _countryUnavailable;
        bool _connectFirst;
        bool _matchScopeOn;

        readonly PendingReleases _releases = new PendingReleases();
        readonly PeerLeaseIds _leaseIds = new PeerLeaseIds();
        readonly object _detectLock = new object();
        bool _gpnEnabled = true;

        public bool GpnEnabled => _gpnEnabled;
        public bool GpnFreeForPro => _gpnFreeForPro;
        internal bool CountryUnavailable => _countryUnavailable;

        List<RelayInfo> _knownRelays = new();
        /// <summary>
        /// Re-reads the field on each access, so if _knownRelays is later replaced, callers that
        /// kept an earlier view still see the old list.
        /// </summary>
        public IReadOnlyList<RelayInfo> KnownRelays => _knownRelays;

        /// <summary>Re-check entitlement now.</summary>
        public Task RefreshEntitlementAsync() => FetchRelaysAsync(null);
        public RelayInfo EngagedRelay => _engagedRelay;    // relay currently holding the tunnel (null if none)
        public DetectedServer EngagedServer => _engagedServer;

        public GpnSession LastSession { get; private set; }
        public GpnHealth Health => _health;
        /// Fires whenever the latest health sample changes.
        public event Action<GpnHealth> OnHealth;
        string _lastDetectStartLine;
        internal const double MeasuredEvidencePreferenceMs = 20.0;
        /// <summary>
        /// Internal visibility lets other classes in the assembly reuse this exact wording.
        /// </summary>
        internal const string CountryUnavailableCopy =
            "Smart Route isn't available in your country.";
        internal const string SmartRoutePausedCopy =
            "Smart Route is temporarily paused from our side. Measuring and receipts still work; routing returns automatically — no action needed.";
        internal const string CountryUnavailableRevert =
            "Smart Route isn't available in your country — reverted to your direct route.";
        internal const string WireGuardMissingVerdict =
            "Smart Route needs WireGuard for Windows — your next route test installs it first.";
        internal const string StoreEditionLogLine =
            "Store edition: this install does not engage relays.";
        internal const string StoreEditionRunVerdict =
            "Nothing was tested — you're on your direct route.";
        const int GpnLogMaxLines = 1500;
        int _gpnLogWrites;

        /// <summary>
        /// Could Smart Route genuinely run here? Store edition, server switch and license folded once.
        /// </summary>
        public bool CanEngage =>
            EngageEntitled(AppEdition.IsStore, _gpnEnabled,
                MainWindow.LicMgr?.License?.HasGpn == true,
                _gpnFreeForPro,
                MainWindow.LicMgr?.License?.IsPro == true);

        /// <summary>
        /// The one entitlement fold. Store always denies.
        /// </summary>
        internal static bool EngageEntitled(bool storeEdition, bool gpnEnabled,
            bool hasGpn, bool freeForPro, bool isPro)
        {
            // Store edition forces false before anything else; otherwise the switch must be on and
            // either HasGpn or the free-for-Pro grant with a Pro license must hold. Example: store
            // false, enabled true, hasGpn false, freeForPro true, isPro true gives true; with
            // isPro false it gives false.
            return !storeEdition && gpnEnabled && (hasGpn || (freeForPro && isPro));
        }

        /// <summary>
        /// Passes only the store flag, the switch and HasGpn to RouteEdges.Entitled; the
        /// free-for-Pro grant and the Pro flag are not part of this check.
        /// </summary>
        bool UltraEntitled => RouteEdges.Entitled(AppEdition.IsStore, _gpnEnabled,
            MainWindow.LicMgr?.License?.HasGpn == true);
        readonly EtwUdpFlowMonitor _udp = new();
        readonly WireGuardController _wg = new();
        string _engagedGameKey = "";
        /// <summary>
        /// Ordinal comparison here is case-sensitive, unlike the game-keyed collections below,
        /// which ignore case.
        /// </summary>
        readonly HashSet<string> _scopeRelayedSeen = new(StringComparer.Ordinal);
        string _currentEndpoint = ""; // endpoint currently set on the tunnel

        string _wgMsiUrl;
        string _wgMsiSha;

        int _routeBusy; // 0/1: single-flight the content-routing loop
        int _detectReasons;        // reason bits for the next started detect
        readonly HashSet<string> _autoGames = new(StringComparer.OrdinalIgnoreCase); // allowlist of opted-in games
        readonly Dictionary<string, string> _pins = new(StringComparer.OrdinalIgnoreCase); // per-game server locks: game → relayId
        string _lastPredictRelayId;     // last prefetch target
        const int LastServerStaleDays = 30; // server record older than this no longer drives a fast path
        /// <summary>
        /// Case-insensitive keys mean entries that differ only in letter case collide on one
        /// record.
        /// </summary>
        readonly Dictionary<string, (string Ip, int Port, DateTime SeenUtc)> _lastServerByGame = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, IReadOnlyList<MatchScope.Net>> _matchScopes = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, (string Endpoint, int Port, DateTime Utc)> _recentMatchServer = new(StringComparer.OrdinalIgnoreCase);
        readonly object _recentMatchLock = new();
        readonly object _retestLock = new();
        readonly object _cfgLock = new();

        string _awaitingMatchNoted;
        DateTime _awaitingMatchReprobeUtc;
        /// <summary>
        /// Created by StartAutoEngine and nulled by StopAutoEngine; a null value means no auto
        /// ticks are scheduled.
        /// </summary>
        Timer _autoTimer;
        /// <summary>
        /// 0/1 flag claimed with Interlocked at the top of AutoTick and released in its finally
        /// block.
        /// </summary>
        int _autoBusy;
        /// <summary>
        /// Set from the outcome of auto-started runs; only while it is true does AutoTick disengage
        /// when the game closes or is blocked.
        /// </summary>
        bool _autoEngagedByUs;
        /// <summary>
        /// Set by SuppressAutoForCurrentGame and cleared by AutoTick once a different game, or no
        /// game, is detected.
        /// </summary>
        string _autoSuppressGame;
        /// <summary>
        /// Together with _autoRetryAfterUtc, this keeps AutoTick from re-arming the same game until
        /// the retry time passes.
        /// </summary>
        string _autoNoGainGame;
        DateTime _autoRetryAfterUtc;
        RetestBackoff.State _retest;
        int _disengagePending;
        /// <summary>
        /// Volatile so timer and thread-pool callbacks see a Dispose without taking a lock;
        /// InitializeDeferred and AutoTick both check it.
        /// </summary>
        volatile bool _disposed;
        Timer _healthTimer;
        int _healthBusy;

        LatencyStats _baseDirect;
        LatencyStats _baseRelayed;
        DateTime _engagedAtUtc;              // session start for settle-dwell gating
        DateTime _lastPeerRefreshUtc;
        long _lastRx;
        long _lastTx;
        DateTime _lastStatsUtc;
        string _rotCandidateIp;              // expanded candidate up under observation (null = none)
        int _rotTicks;
        string _rotBookedIp;
        int _gameGoneTicks;                  // consecutive health ticks with the game confirmed gone
        int _statsNullTicks;                 // consecutive health ticks with no peer stats at all
        int _rxStallTicks;
        const int RxStallTicksToDeclareDead = 3;
        const int HandshakeDeadSeconds = 150;
        const long OneWayTxFloorBytes = 4096;
        const int EntrySwapBudgetMs = 10000;

        int _qualityCountdown;
        int _holdStrikes;
        const int HealthIntervalMs = 15000;
        const int QualityEveryTicks = 6;
        const int HoldStrikesToRevert = 2;
        const int QualityProbeCount = 16;
        const int QualityProbeTimeoutMs = 1500;

        bool _cfProven;
        int _cfShadowFails;
        int _cfDemoteStrikes;
        int _cfReHomes;
        DateTime _cfReHomeNextUtc;
        int _rotRetests;
        const int MaxRotationRetestsPerSession = 2;
        const int MaxReHomesPerSession = 2;
        const int ReHomeMinHoldSeconds = 60;
        const int ReHomeProbeCooldownMinutes = 3;
        const double ReHomeEndpointGainMs = 10;
        const int ConnectFirstRetryMinutes = 5;

        // Relay changes happen only when the target demonstrably has no live match.
        const int MatchLapseSeconds = 90;
        const int MatchObserveMinSeconds = 5;
        const long MatchGradeWindowBytes = 2048;
        const int AutoProbeObserveMs = 6500;

        PendingRun _pendingRun;
        Timer _boundaryTimer;
        int _boundaryBusy;
        RevertKind _revertQueuedKind;
        FlowBindResult? _flow;
        RelayInfo _redExit;
        RelayInfo _redCarrier;
        bool _redCausalLast;
        int _redTickCount;
        DataPath _dataPath;
        GpnReceipt _activeReceipt;
        const int ReceiptCap = 50;
        RelayTrouble _relayTrouble;
        string _autoRefusalNoted;

        string _winReason = "";
        ConnectionWeights _weights = ConnectionWeights.Competitive;
        GpnHealth _health = new();
        bool _cfShadowOk = true;
        double _engagedEndpointMs = -1;
        string _cfReHomeGameKey = "";
        string _cfMissGameKey = "";
        string _baseDirectIp = "";
        string _rotRetestGameKey = "";
        readonly object _pendingLock = new();
        string _revertQueuedReason = "";
        readonly RedundancyGate _redGate = new(0.4);
        readonly AmrTunnelController _amr = new();
        Eagerness _redEager = Eagerness.Balanced;

        public GpnGameDirectory Games { get; } = new();

        readonly object _receiptLock = new();
        readonly List<GpnReceipt> _receipts = new();
        /// <summary>
        /// Starts as an already completed task, so awaiting it before any claim has been made
        /// finishes at once.
        /// </summary>
        Task _viewClaim = Task.CompletedTask;
        readonly object _viewClaimLock = new();
        readonly object _receiptSaveLock = new();
        /// <summary>
        /// MinValue puts the cooldown in the past until something sets it.
        /// </summary>
        DateTime _redBudgetCooldownUntil = DateTime.MinValue;
        readonly object _logFileLock = new();

        bool _autoSwitch;
        public bool AutoSwitch => _autoSwitch;

        /// <summary>
        /// Loads from RelayTroublePath on first use and reuses that instance afterwards; Save in
        /// NoteSessionEnded writes back to the same path.
        /// </summary>
        RelayTrouble Trouble => _relayTrouble ??= RelayTrouble.Load(RelayTroublePath);

        /// <summary>
        /// Moves relays whose last session for this game ended almost immediately behind the others.
        /// </summary>
        List<(RelayInfo, double)> ApplyTrouble(List<(RelayInfo, double)> ranked, string gameName)
        {
            try
            {
                // A list with fewer than two relays has nothing to reorder; a null list comes back
                // as an empty list, so callers can always enumerate the result.
                if (ranked == null || ranked.Count < 2 || string.IsNullOrWhiteSpace(gameName))
                    return ranked ?? new List<(RelayInfo, double)>();
                string key = GameKey(gameName);
                DateTime now = DateTime.UtcNow;
                List<string> avoided = Trouble.AvoidedRelays(key, now);
                // When no relay is avoided for this game, the original list is returned untouched
                // and nothing is logged.
                if (avoided.Count == 0) return ranked;
                var reordered = Trouble.Reorder(ranked, key, x => x.Item1.Id, now);
                // The log line is written only when Reorder hands back a different list instance
                // than the one it was given.
                if (!ReferenceEquals(reordered, ranked))
                    Log($"Trying a different relay first for {gameName} — the last session via {string.Join(", ", avoided)} ended almost immediately.");
                return reordered;
            }
            catch
            {
                // Any failure while loading or reordering falls back to the ranking as given, so
                // trouble tracking can change only the order, not whether a run proceeds.
                return ranked ?? new List<(RelayInfo, double)>();
            }
        }

        void NoteSessionEnded(RelayInfo relay, string gameKey, DateTime engagedAtUtc)
        {
            try
            {
                // A default engagedAtUtc means no start time was recorded; without this guard the
                // duration would be measured from year 1.
                if (relay == null || string.IsNullOrEmpty(gameKey) || engagedAtUtc == default) return;
                TimeSpan lasted = DateTime.UtcNow - engagedAtUtc;
                // Only sessions that IsSuspectSession flags from their duration are struck; every
                // other session returns without writing anything.
                if (!RelayTrouble.IsSuspectSession(true, lasted)) return;
                Trouble.Strike(gameKey, relay.Id, DateTime.UtcNow);
                // Saved after each strike, so a later load of RelayTroublePath sees it and
                // ApplyTrouble can reorder the next run.
                Trouble.Save(RelayTroublePath);
                Log($"Session via {relay.City} lasted {lasted.TotalSeconds:F0}s — noting it so the next run tries elsewhere first.");
            }
            catch { }
        }

        public double ConnectFirstGainMs => _health.CfGainMs;
        public bool ConnectFirstGainIsLive => _health.CfLive;
        public bool ConnectFirstProven => _cfProven;

        public bool RevertQueued => _revertQueuedReason != "";

        public bool RevertQueuedIsQuality => _revertQueuedKind == RevertKind.Quality;

        public event Action OnReceipt;
        /// <summary>
        /// ToArray under the lock hands out a snapshot, so callers can enumerate it while new
        /// receipts are being added.
        /// </summary>
        public IReadOnlyList<GpnReceipt> Receipts { get { lock (_receiptLock) return _receipts.ToArray(); } }
        public GpnReceipt ActiveReceipt { get { lock (_receiptLock) return _activeReceipt; } }
        public string EngagedWinReason => _winReason;   // why the tunnel engaged
        /// <summary>
        /// Counts as active whenever a CIDR list is held, whether or not _connectFirstCovered says
        /// a route is live.
        /// </summary>
        public bool ConnectFirstActive => _engagedCidrs != null;

        public GpnService()
        {
            // Work runs on the thread pool, so the constructor returns immediately; callers that
            // need config loaded can await InitTask.
            InitTask = Task.Run(InitializeDeferred);
        }

        /// <summary>
        /// Completes after deferred initialization.
        /// </summary>
        internal Task InitTask { get; }

        void InitializeDeferred()
        {
            // When recovery mode suppresses this step, nothing is loaded, and auto switching keeps
            // its default of off.
            if (RecoveryMode.Suppressed(RecoveryWriter.GpnInit)) return;
            try
            {
                // Config loads first; the _autoSwitch check further down reads whatever value it
                // left.
                LoadConfig();
                LoadReceipts();
                // A tunnel left up by an earlier run is torn down.
                try { if (_wg.IsEngaged()) _wg.DisengageAsync(); } catch { }
                // Each teardown has its own try, so a failure in one still lets the other run.
                try { AmrTunnelController.EmergencyTeardown(); } catch { }
                try
                {
                    GameCatalog catalog = Games.Catalog;
                    // Later failures go to the log file through the event; a failure recorded
                    // before subscribing is logged once here as well.
                    catalog.RefreshFailed += r => LogToFileOnly(CatalogRefreshFailedLine(r));
                    string lastFailure = catalog.LastRefreshFailure;
                    if (lastFailure != null) LogToFileOnly(CatalogRefreshFailedLine(lastFailure));
                }
                catch { }
                // _disposed is checked on both sides: if Dispose runs while the engine is being
                // started, the timer just created is stopped again.
                if (!_disposed && _autoSwitch) StartAutoEngine();
                if (_disposed) StopAutoEngine();
            }
            catch { /* init must never crash the app */ }
        }

        public IReadOnlyCollection<string> AutoGames
        { get { lock (_cfgLock) return _autoGames.ToArray(); } }

        public bool IsAutoGame(string game)
        {
            if (string.IsNullOrWhiteSpace(game)) return false;
            // Looks up by GameKey, so "Foo (PC)" and "foo" find the same entry.
            lock (_cfgLock) return _autoGames.Contains(GameKey(game));
        }

        public void SetAutoSwitch(bool on)
        {
            // Returns early when nothing changes, so the backoff reset, the no-gain reset and the
            // config save happen only on a real toggle.
            if (_autoSwitch == on) return;
            _autoSwitch = on;
            _autoNoGainGame = null; // re-enable must give the game a fresh detect
            ResetRetestBackoff();
            SaveConfig();
            // Turning on schedules the first tick 4 s later; turning off disposes the timer.
            if (on) StartAutoEngine();
            else StopAutoEngine();
        }

        bool _shareRouteIntel = true;
        public bool ShareRouteIntel => _shareRouteIntel;
        public void SetShareRouteIntel(bool on)
        {
            if (_shareRouteIntel == on) return;
            _shareRouteIntel = on;
            SaveConfig();
        }
        readonly RouteTargetClaims _routeTargets = new();
        readonly OnceLatch _routeTargetFailure = new();
        readonly SurveyClaims _surveyClaims = new();
        readonly SurveyCache _surveys = new();
        readonly OnceLatch _surveyFailure = new();

        public void SetAutoGame(string game, bool on)
        {
            if (string.IsNullOrWhiteSpace(game)) return;
            // Only games allowed to auto-route may be opted in.
            if (on && Games.Decide(game) != GpnAutoPolicy.AllowAuto) return;
            bool changed;
            lock (_cfgLock)
                changed = on ? _autoGames.Add(GameKey(game)) : _autoGames.Remove(GameKey(game));
            _autoNoGainGame = null; // re-arm: a fresh allowlist choice deserves a fresh detect
            ResetRetestBackoff();   // new game gets a fresh retest budget
            // Add and Remove return false when the key was already present or absent, so repeated
            // calls skip the save but still reset the no-gain mark and the backoff above.
            if (changed) SaveConfig();
        }

        /// <summary>
        /// Every input must line up: opted in, named rather than assumed, not suppressed, no
        /// no-gain mark, entitled, tunnel installed, and policy AllowAuto. A null policy, which
        /// AutoTick passes for games that are not opted in, never arms.
        /// </summary>
        internal static bool ShouldArmAuto(bool optedIn, bool assumed, bool suppressed, bool noGain, bool canEngage, bool wireGuardInstalled, GpnAutoPolicy? policy)
            => optedIn && !assumed && !suppressed && !noGain && canEngage && wireGuardInstalled && policy == GpnAutoPolicy.AllowAuto;

        /// <summary>
        /// A run is held while the game is only assumed, and only if it was auto-started or booked
        /// by the app; manual runs pass straight through.
        /// </summary>
        internal static bool HoldQueuedRunWhileAssumed(GpnRunOptions opts, bool assumed)
            => assumed && (opts.AutoRun || opts.AppBooked);

        /// <summary>
        /// Example: " timeout. " becomes "Game catalog refresh failed (timeout). Keeping the copy
        /// this app already has."
        /// </summary>
        internal static string CatalogRefreshFailedLine(string reason)
            => "Game catalog refresh failed (" + reason.Trim().TrimEnd('.') + "). Keeping the copy this app already has.";

        internal static AutoRefusal AutoRefusalFor(GpnAutoPolicy? policy, bool assumed, bool wouldArmIfMatched)
        {
            // Blocked and ManualOnly take precedence over the assumed case. Assumed is reported
            // only when the game would have armed had it been named, which AutoTick works out by
            // calling ShouldArmAuto again with assumed set to false.
            if (policy == GpnAutoPolicy.Blocked) return AutoRefusal.Blocked;
            if (policy == GpnAutoPolicy.ManualOnly) return AutoRefusal.ManualOnly;
            return assumed && wouldArmIfMatched ? AutoRefusal.Assumed : AutoRefusal.None;
        }

        void NoteAutoRefusal(string game, AutoRefusal why)
        {
            if (why == AutoRefusal.None) return;
            string key = GameKey(game) + "|" + why;
            // The key joins the game and the reason, so a new game or a new reason logs again,
            // while repeating the same pair stays quiet.
            if (key == _autoRefusalNoted) return; // one line per game and reason
            _autoRefusalNoted = key;
            string line = why switch
            {
                AutoRefusal.ManualOnly => "Auto Smart Route: " + game + " is manual-only now, so it won't start on its own. You can still route it by hand.",
                AutoRefusal.Blocked => "Auto Smart Route: Smart Route is off for " + game + ".",
                _ => "Auto Smart Route: not starting for " + game + ". No window title named it; Guardian is assuming it from the last profile you applied.",
            };
            Log(line);
        }

        public void SuppressAutoForCurrentGame()
        {
            GuardianService guardian = MainWindow.Guardian;
            // Falls back to the last active emulator when no game is detected. Clearing
            // _autoEngagedByUs keeps AutoTick from disengaging the current session on its own.
            _autoSuppressGame = guardian?.LastDetectedGame ?? guardian?.LastActiveEmulator;
            _autoEngagedByUs = false;
        }

        public string GetPinnedRelayId(string game)
        {
            if (string.IsNullOrWhiteSpace(game)) return null;
            lock (_cfgLock)
                return _pins.TryGetValue(GameKey(game), out var relayId) ? relayId : null;
        }

        public void SetPinnedRelay(string game, string relayId)
        {
            if (string.IsNullOrWhiteSpace(game)) return;
            lock (_cfgLock)
            {
                // A null or empty relay id removes the pin instead of storing an empty lock.
                if (string.IsNullOrEmpty(relayId)) _pins.Remove(GameKey(game));
                else _pins[GameKey(game)] = relayId;
            }
            SaveConfig();
        }

        void StartAutoEngine()
        {
            if (AppEdition.IsStore) return;
            // A timer is created only when none exists; its first tick fires 4000 ms after start,
            // then every HealthIntervalMs (15 s).
            if (_autoTimer == null)
                _autoTimer = new Timer(AutoTick, null, 4000, HealthIntervalMs);
        }

        void StopAutoEngine()
        {
            // Disposed and then nulled, so a later StartAutoEngine builds a fresh timer instead of
            // seeing the old one.
            try { _autoTimer?.Dispose(); } catch { }
            _autoTimer = null;
        }

        async void AutoTick(object state)
        {
            // Store edition stops the timer from inside the tick as well, on top of
            // StartAutoEngine refusing to start it.
            if (AppEdition.IsStore) { StopAutoEngine(); return; }
            if (!_autoSwitch || _disposed) return;
            // A tick can sit through a 6.5 s probe window and a full run, so a tick that arrives
            // while another is still busy returns at once.
            if (Interlocked.CompareExchange(ref _autoBusy, 1, 0) != 0) return;
            bool probing = false;
            try
            {
                // The catalog refresh is not awaited; this tick's policy checks use whatever the
                // catalog holds right now.
                _ = Games.RefreshAsync();
                GuardianService guardian = MainWindow.Guardian;
                GameDetection detection = guardian?.Detection ?? GameDetection.None;
                // With no named game, the last active emulator stands in as the game.
                string game = detection.Name ?? guardian?.LastActiveEmulator;
                bool assumed = detection.Assumed;

                // A different (or no) game clears the per-game suppression and no-gain marks.
                if (game == null || (_autoSuppressGame != null && GameKey(game) != GameKey(_autoSuppressGame)))
                    _autoSuppressGame = null;
                if (game == null || (_autoNoGainGame != null && GameKey(game) != GameKey(_autoNoGainGame)))
                    _autoNoGainGame = null;
                ForgetRetestStreakUnlessFor(game);
                if (game != null && _autoNoGainGame != null && GameKey(game) == GameKey(_autoNoGainGame) && DateTime.UtcNow < _autoRetryAfterUtc)
                    VoidRetestBackoffIfChanged(game);

                bool suppressed = _autoSuppressGame != null && game != null && GameKey(game) == GameKey(_autoSuppressGame);
                // The no-gain mark holds only until _autoRetryAfterUtc; for example, a
                // connect-first attempt that neither engaged nor queued blocks the same game for 5
                // minutes.
                bool noGain = _autoNoGainGame != null && game != null && GameKey(game) == GameKey(_autoNoGainGame) && DateTime.UtcNow < _autoRetryAfterUtc;
                bool optedIn = IsAutoGame(game);
                GpnAutoPolicy? policy = optedIn ? Games.Decide(game) : null;
                bool canEngage = CanEngage;
                bool wgInstalled = WireGuardInstalled;
                bool arm = ShouldArmAuto(optedIn, assumed, suppressed, noGain, canEngage, wgInstalled, policy);
                // Refusals are logged only for opted-in games. The second ShouldArmAuto call asks
                // whether the game would arm if it were named, which is how an assumed-only
                // refusal is told apart.
                if (optedIn && !arm)
                    NoteAutoRefusal(game, AutoRefusalFor(policy, assumed,
                        ShouldArmAuto(optedIn, false, suppressed, noGain, canEngage, wgInstalled, policy)));

                bool runPending;
                // The pending run is read under _pendingLock, matching how it is guarded
                // elsewhere.
                lock (_pendingLock) runPending = _pendingRun != null;

                // A new attempt starts only when nothing is engaged and no run is already queued
                // for a match break.
                if (arm && !IsEngaged && !runPending)
                {
                    // An early return here leaves probing false, so the finally block does not
                    // stop a detection that was never started.
                    if (ServerEvidence.AwaitingMatchHoldsProbe(_awaitingMatchNoted, _awaitingMatchReprobeUtc,
                            game == null ? null : GameKey(game), DateTime.UtcNow))
                        return;
                    // Set before StartDetection, so the finally block pairs it with StopDetection
                    // on every exit after this point, including exceptions.
                    probing = true;
                    StartDetection(GpnDetectReason.AutoProbe);
                    // Gives detection 6.5 s to observe traffic before the game and server are read
                    // again.
                    await Task.Delay(AutoProbeObserveMs);
                    if (_disposed || !_autoSwitch) return;

                    // The same game must still be named (not assumed) after the probe window.
                    GameDetection after = MainWindow.Guardian?.Detection ?? GameDetection.None;
                    if (after.Assumed) return;
                    string stillGame = after.Name ?? MainWindow.Guardian?.LastActiveEmulator;
                    if (stillGame == null || GameKey(stillGame) != GameKey(game)) return;

                    DetectedServer server = DetectServer();
                    if (server != null) RememberServer(game, server);
                    var opts = new GpnRunOptions { PinRelayId = GetPinnedRelayId(game), AutoRun = true };

                    // The connect-first path returns whatever its outcome. A result that neither
                    // engaged, nor queued for a boundary, nor hit a busy guard marks the game
                    // no-gain for ConnectFirstRetryMinutes (5 min).
                    if (ConnectFirstAvailableFor(game))
                    {
                        GpnSession cf = await RunConnectFirstAsync(game, ConnectFirstAnchor(server, game, opts), opts);
                        _autoEngagedByUs = cf.Engaged;
                        if (!cf.Engaged && !cf.QueuedForBoundary && !cf.GuardBusy)
                        {
                            _autoNoGainGame = game;
                            _autoRetryAfterUtc = DateTime.UtcNow.AddMinutes(ConnectFirstRetryMinutes);
                        }
                        return;
                    }

                    ServerEvidence.RunTarget target = ResolveRunTarget(server, game);
                    DetectedServer matchServer = target.Server ?? server;
                    // A live match queues the run for the break instead of changing the route
                    // mid-match.
                    if (matchServer != null && IsMatchLive(matchServer))
                    {
                        _awaitingMatchNoted = null;
                        Log("Auto Smart Route: " + game + " is mid-match — queued; the route test runs at the match break.");
                        QueuePendingRun(game, opts);
                        return;
                    }
                    // With no resolved server, an awaiting-match note is made once and the tick
                    // ends; both other exits clear _awaitingMatchNoted so the note can fire again
                    // later.
                    if (target.Server == null)
                    {
                        NoteAwaitingMatchOnce(game);
                        return;
                    }
                    _awaitingMatchNoted = null;
                    Log("Auto Smart Route: " + game + " detected - testing your route…");
                    // _autoEngagedByUs follows the outcome, so only a run that engaged becomes
                    // eligible for automatic disengage later.
                    GpnSession session = await RunSmartRouteAsync(target.Server, opts);
                    _autoEngagedByUs = session.Engaged;
                    CoolDownAfterAutoRun(game, session);
                    return;
                }

                // Only sessions this engine started are torn down here; manual sessions, and
                // sessions after SuppressAutoForCurrentGame, are left alone.
                if (IsEngaged && _autoEngagedByUs)
                {
                    if (game == null || Games.Decide(game) == GpnAutoPolicy.Blocked)
                    {
                        await DisengageAsync();
                        _autoEngagedByUs = false;
                        Log(game == null
                            ? "Auto Smart Route: game closed - reverted to your direct route."
                            : "Auto Smart Route: this game was disabled for routing - reverted to your direct route.");
                    }
                }
            }
            catch { }
            finally
            {
                // Balances the StartDetection above, then releases the single-flight flag last so
                // the next tick can run.
                if (probing) StopDetection(GpnDetectReason.AutoProbe);
                Interlocked.Exchange(ref _autoBusy, 0);
            }
        }

        /// <summary>
        /// Removes the "(emulator)" and "(PC)" markers, trims, and lowercases: "Foo (PC)" gives
        /// "foo", and "FOO(emulator) " gives "foo". Marker removal is case-sensitive, so "(pc)"
        /// stays in the key.
        /// </summary>
        internal static string GameKey(string g)
            => g.Replace("(emulator)", "").Replace("(PC)", "").Trim().ToLowerInvariant();
    }
}
