using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;

namespace TelneVia.Services
{
    /// <summary>
    /// Observes the game's UDP traffic through ETW instead of packet capture.
    /// Per public remote address it aggregates bytes, packets and a rotating
    /// rate window; the busiest recent remote is taken as the game server.
    /// Port and address range are not used to pick the server, only the rate.
    /// </summary>
    public sealed class EtwUdpFlowMonitor : IDisposable
    {
        private const int RotationWindowSeconds = 30;
        // Maximum gap between the previous window's last packet and the current
        // window's start for a flow to count as a sustained stream.
        internal const int SustainedGapSeconds = 5;
        private static readonly int _windowsSessionId = CurrentSessionId();

        // Per-Windows-session names. ETW session names are machine-wide, but users in
        // different Terminal Services sessions run in separate object namespaces. A fixed
        // machine-wide name lets one user stop or adopt another user's capture session.
        internal static string SessionName => $"{SessionNamePrefix}-{_windowsSessionId}";
        internal const string SessionNamePrefix = "BrutalGpnNetMon";

        // The fixed name older builds used everywhere.
        internal const string LegacySessionName = "BrutalGpnNetMon";

        /// <summary>
        /// The prefix test matches the per-session names of every Windows session, not only this
        /// one.
        /// </summary>
        internal static bool IsOurSessionName(string name) =>
            name != null && (string.Equals(name, LegacySessionName, StringComparison.Ordinal)
                || name.StartsWith(SessionNamePrefix + "-", StringComparison.Ordinal));

        internal static readonly TraceNameOwnership Names = new TraceNameOwnership();

        private TraceEventSession? _session;
        private Thread? _thread;
        private volatile bool _running;
        private bool _ownsName;

        private readonly ConcurrentDictionary<uint, Agg> _flows = new();

        public bool IsRunning => _running;

        /// <summary>Seconds since the session started, or 0 when not running.</summary>
        public double ObservedSeconds => _running ? Math.Max(0, (DateTime.UtcNow - _startedUtc).TotalSeconds) : 0;

        public string? LastError { get; private set; }

        // The target process tree. ETW records every process's UDP; only these pids
        // are counted. Set by the caller; the ETW thread reads the reference without a lock.
        private volatile HashSet<int> _pids = new();
        public void SetTargetPids(HashSet<int>? pids) { _pids = pids ?? new HashSet<int>(); }

        private DateTime _startedUtc;

        public void Start()
        {
            // A session can be left over after the processing thread ended, which clears _running.
            // It is torn down first so the name is released before it is taken again.
            if (_running) return;
            if (_session != null) Stop();

            try
            {
                if (!Names.TryStart(
                        stopOrphan: () => StopOrphanedSession(SessionName),
                        start: () =>
                        {
                            _session = CreateSession(SessionName);
                            // Kernel NETWORK provider only — no image/disk/process events.
                            // Kernel.UdpIpSend/Recv carry remote port+addr and owning pid.
                            _session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP, KernelTraceEventParser.Keywords.None);
                        }))
                {
                    // The name was not taken, so _ownsName stays false and a later Stop releases
                    // nothing.
                    LastError = "BRUTAL is closing";
                    return;
                }
                _ownsName = true;
                var source = _session.Source;
                source.Kernel.UdpIpSend += d =>
                {
                    // The volatile field is read once so that Count and Contains test the same
                    // set, even if SetTargetPids swaps it in between. An empty set means nothing
                    // is recorded.
                    var pids = _pids;
                    if (pids.Count == 0 || !pids.Contains(d.ProcessID)) return;
                    // Send is keyed on the destination and Recv on the source, so both directions
                    // of one conversation land in the same remote-address bucket.
                    Record(d.ProcessID, d.daddr, d.dport, d.size);
                };
                source.Kernel.UdpIpRecv += d =>
                {
                    var pids = _pids;
                    if (pids.Count == 0 || !pids.Contains(d.ProcessID)) return;
                    Record(d.ProcessID, d.saddr, d.sport, d.size);
                };

                // This is set before the thread starts. Set afterwards, a Process call that fails
                // at once could clear the flag in its finally, and then this line would overwrite
                // it with true.
                _running = true;
                _startedUtc = DateTime.UtcNow;
                _thread = new Thread(() =>
                {
                    try { source.Process(); }
                    catch (Exception ex) { LastError = ex.Message; }
                    finally { _running = false; }
                })
                { IsBackground = true, Name = "BrutalGpnEtw" };
                _thread.Start();
                // A close request that arrived during start is honoured here; Stop stops the
                // session and releases the name.
                if (Names.Closing) Stop();
            }
            catch (Exception ex)
            {
                // Read into a local so a racing thread can't null it between the check and the use.
                LastError = ex.Message;
                _running  = false;
                var session = _session;
                _session  = null;
                // Stopping by name is limited to when this instance holds the name or no holder is
                // counted. A session that another holder still uses is left running.
                if (session != null && (_ownsName || Names.Owners == 0))
                    PresentEtwSource.StopSessionByName(SessionName);
                try { session?.Dispose(); } catch { }
                ReleaseName();
            }
        }

        /// <summary>
        /// Attach joins an existing session of the same name instead of failing.
        /// </summary>
        internal static TraceEventSession CreateSession(string name) =>
            new TraceEventSession(name, TraceEventSessionOptions.Attach | TraceEventSessionOptions.NoRestartOnCreate)
            {
                // PresentEtwSource owns explicit stop. TraceEventSession.Dispose can demand
                // full admin while tearing down an OS-owned kernel logger.
                StopOnDispose = false,
            };

        private void ReleaseName()
        {
            // Both Stop and the failure path call this. The flag makes Names.Released run once per
            // successful TryStart.
            if (!_ownsName) return;
            _ownsName = false;
            Names.Released();
        }

        internal void Record(int pid, IPAddress remote, int port, int size)
            => Record(pid, remote, port, size, DateTime.UtcNow);

        internal void Record(int pid, IPAddress remote, int port, int size, DateTime nowUtc)
        {
            // Public IPv4 unicast only. IsPublic drops private, loopback, link-local,
            // CGNAT (100.64/10) and multicast ranges.
            if (remote == null || remote.AddressFamily != AddressFamily.InterNetwork) return;
            // The target process tree only.
            var pids = _pids;
            if (pids.Count == 0 || !pids.Contains(pid)) return;
            var b = remote.GetAddressBytes();
            if (!IsPublic(b)) return;
            var key = BitConverter.ToUInt32(b, 0);
            var agg = _flows.GetOrAdd(key, _ => new Agg());
            // Previous-window stats are snapshotted at rotation time (before
            // PrevLastSeenUtc is advanced).
            if ((nowUtc - agg.WindowStartUtc).TotalSeconds > RotationWindowSeconds)
            {
                agg.PrevWindowBytes = agg.WindowBytes;
                agg.WindowBytes = 0;
                agg.WindowStartUtc = nowUtc;
                agg.PrevLastSeenUtc = agg.LastSeenUtc;
            }
            agg.WindowBytes += size;
            // The last packet's port wins, so a remote reached on several ports reports the most
            // recent one.
            agg.Port = port;
            agg.Bytes += size;
            agg.Packets++;
            agg.LastSeenUtc = nowUtc;
        }

        /// <summary>
        /// The flow with the highest recent UDP rate.
        /// </summary>
        public (string Ip, int Port)? GetTopServer(int recencySeconds = 20, long minWindowBytes = 0, Func<int, bool>? skipPort = null)
        {
            var cutoff = DateTime.UtcNow.AddSeconds(-recencySeconds);
            uint best = 0; long bestBytes = -1; int bestPort = 0;
            foreach (var kv in _flows)
            {
                if (kv.Value.LastSeenUtc < cutoff) continue;
                // A minWindowBytes of 0 or less switches the gate off.
                if (minWindowBytes > 0 && kv.Value.WindowBytes < minWindowBytes && kv.Value.PrevWindowBytes < minWindowBytes) continue;
                if (skipPort != null && skipPort(kv.Value.Port)) continue;
                // Ranking uses the current window only, even though the gate also accepts the
                // previous one. Right after rotation a busy flow can rank below a smaller one.
                // Ties keep the first flow met, and dictionary order is unspecified. Starting
                // bestBytes at -1 lets a flow with zero window bytes still be returned.
                if (kv.Value.WindowBytes > bestBytes) { bestBytes = kv.Value.WindowBytes; best = kv.Key; bestPort = kv.Value.Port; }
            }
            if (bestBytes < 0) return null;
            return (new IPAddress(BitConverter.GetBytes(best)).ToString(), bestPort);
        }

        /// <summary>Every bucket that currently passes the rate gate, as (ip, port)
        /// pairs. The window rules are the same GetTopServer applies: recency, then
        /// the ≥threshold current-or-previous window.</summary>
        public List<(string Ip, int Port)> GetActiveServers(long minWindowBytes, int recencySeconds = 20)
        {
            var list = new List<(string, int)>();
            var cutoff = DateTime.UtcNow.AddSeconds(-recencySeconds);
            foreach (var kv in _flows)
            {
                var a = kv.Value;
                if (a.LastSeenUtc < cutoff) continue;
                if (minWindowBytes > 0 && a.WindowBytes < minWindowBytes && a.PrevWindowBytes < minWindowBytes) continue;
                list.Add((new IPAddress(BitConverter.GetBytes(kv.Key)).ToString(), a.Port));
            }
            return list;
        }

        /// <summary>Per-flow classification. MatchGrade: current OR previous window
        /// ≥ the gate. Sustained: current AND previous window ≥ the gate, and the
        /// current window began near the previous window's last packet.</summary>
        internal readonly record struct MatchFlow(string Ip, int Port, long WindowBytes, bool MatchGrade, bool Sustained);

        internal List<MatchFlow> GetMatchFlows(long minWindowBytes, int recencySeconds = 20)
        {
            var list = new List<MatchFlow>();
            var cutoff = DateTime.UtcNow.AddSeconds(-recencySeconds);
            foreach (var kv in _flows)
            {
                var a = kv.Value;
                if (a.LastSeenUtc < cutoff) continue;
                // Unlike the other queries, this has no minWindowBytes > 0 guard, so a gate of 0
                // marks every recent flow MatchGrade.
                var grade = a.WindowBytes >= minWindowBytes || a.PrevWindowBytes >= minWindowBytes;
                // "Live" = current window began within SustainedGapSeconds of the
                // previous window's last packet. A brand-new bucket has a
                // prevLastSeen of MinValue (a huge gap) and is rejected; a decaying
                // tail has an old prevLastSeen and a long gap.
                var liveGap = (a.WindowStartUtc - a.PrevLastSeenUtc).TotalSeconds;
                var sustained = liveGap <= SustainedGapSeconds && a.WindowBytes >= minWindowBytes && a.PrevWindowBytes >= minWindowBytes;
                list.Add(new MatchFlow(new IPAddress(BitConverter.GetBytes(kv.Key)).ToString(), a.Port, a.WindowBytes, grade, sustained));
            }
            return list;
        }

        /// <summary>Seconds since ANY observed flow last carried data, optionally
        /// gated to flows whose rate window cleared the threshold. Positive
        /// infinity when no such flow has been seen. Not "per IP" or "per port":
        /// the most recent activity wins.</summary>
        public double GetFlowAgeSeconds(long minWindowBytes = 0)
        {
            var newest = DateTime.MinValue;
            foreach (var kv in _flows)
            {
                var v = kv.Value;
                if (minWindowBytes > 0 && v.WindowBytes < minWindowBytes && v.PrevWindowBytes < minWindowBytes) continue;
                if (v.LastSeenUtc > newest) newest = v.LastSeenUtc;
            }
            // No recency cutoff applies here. The clamp keeps the age at 0 when LastSeenUtc lies
            // ahead of the clock, which a caller-supplied time in Record can cause.
            return newest == DateTime.MinValue ? double.PositiveInfinity : Math.Max(0, (DateTime.UtcNow - newest).TotalSeconds);
        }

        public double GetFlowAgeSecondsForIp(string ip)
        {
            if (!IPAddress.TryParse(ip, out var addr) || addr.AddressFamily != AddressFamily.InterNetwork)
                return double.PositiveInfinity;
            var key = BitConverter.ToUInt32(addr.GetAddressBytes(), 0);
            // Addresses that Record filters out never get a bucket, so they also report infinity.
            if (!_flows.TryGetValue(key, out var v)) return double.PositiveInfinity;
            return Math.Max(0, (DateTime.UtcNow - v.LastSeenUtc).TotalSeconds);
        }

        /// <summary>
        /// Only the counters are cleared; the session keeps running and refills them.
        /// </summary>
        public void Reset() => _flows.Clear();

        public void Stop()
        {
            _running = false;
            var s = _session;
            // The field is cleared before stopping so a second Stop call finds nothing to stop.
            _session = null;
            // Stop the target by exact name. Disposing a realtime trace can demand full
            // admin while tearing down an OS-owned kernel logger.
            if (s != null) { PresentEtwSource.StopSessionByName(SessionName); try { s.Dispose(); } catch { } }
            ReleaseName();
            // The wait is bounded; the thread may still be running when Join returns.
            try { _thread?.Join(1500); } catch { }
            _thread = null;
        }

        public void Dispose() => Stop();

        /// <summary>
        /// Emergency stop for termination paths the orderly one cannot reach. The
        /// kernel session is OS-owned and outlives the process.
        /// </summary>
        public static void EmergencyStop() => EmergencyStop(Names, PresentEtwSource.StopSessionByName);

        /// <summary>The emergency-stop logic, runnable against a test double.</summary>
        internal static void EmergencyStop(TraceNameOwnership names, Func<string, bool> stopByName)
        {
            // RequestClose comes first so a Start still in progress sees Names.Closing and stops
            // itself. Only the per-session name is stopped here, not the legacy one.
            try { names.RequestClose(); stopByName(SessionName); } catch { }
        }

        // Runs on a background thread: the ownership lock is shared with
        // PresentEtwSource and may be held for a while, which must not stall startup.
        public static void CleanupOrphanAtStartup()
        {
            Task.Run(() =>
            {
                try { CleanupOrphansAtStartupWith(Names, EnumerateProcesses, ActiveSessionNames, PresentEtwSource.StopSessionByName, Environment.ProcessId); }
                catch { }
            });
        }

        /// <summary>Startup orchestration, runnable against a test double.</summary>
        internal static (bool OwnedStopped, LegacySessionVerdict Legacy) CleanupOrphansAtStartupWith(
            TraceNameOwnership names,
            Func<IEnumerable<(int Pid, string Name, int Session)>> enumerate,
            Func<IReadOnlyCollection<string>?> activeSessions,
            Func<string, bool> stopByName,
            int selfPid)
            => CleanupOrphans(names, activeSessions, stopByName,
                () => CountOtherBrutalProcesses(enumerate, selfPid, BrutalProcessNames()));

        /// <summary>The reconciliation decision, against injected seams. The sweep
        /// covers both the per-session name and the legacy name.</summary>
        internal static (bool OwnedStopped, LegacySessionVerdict Legacy) CleanupOrphans(
            TraceNameOwnership names,
            Func<IReadOnlyCollection<string>?> activeSessions,
            Func<string, bool> stopByName,
            Func<int?> otherBrutalProcesses)
        {
            bool own = false;
            // own stays false when the callback does not run, the list is unavailable, or the name
            // is not listed.
            names.StopOrphanIfIdle(() =>
            {
                var listed = SafeList(activeSessions);
                // null = could not tell. An empty list is "nothing running", not "failed".
                if (listed != null && listed.Contains(SessionName)) own = stopByName(SessionName);
            });

            // The sessions are listed again, independently of the own-session step, so this result
            // does not depend on whether that step ran.
            var sessions = SafeList(activeSessions);
            if (sessions == null)
                return (own, LegacySessionVerdict.CouldNotTell);
            if (!sessions.Contains(LegacySessionName))
                return (own, LegacySessionVerdict.NotPresent);

            int? others;
            // A count that throws is treated the same as an unknown one.
            try { others = otherBrutalProcesses(); } catch { others = null; }
            if (others == null)
                return (own, LegacySessionVerdict.CouldNotTell);
            // The legacy name is shared by every older build on the machine, so it is stopped only
            // when no other instance runs in any Windows session. The Session field is not
            // consulted. An unknown or non-zero count keeps the session.
            if (!LegacyIsProvablyOrphaned(others))
                return (own, LegacySessionVerdict.KeptAnotherBrutalRunning);
            return (own, stopByName(LegacySessionName) ? LegacySessionVerdict.Stopped : LegacySessionVerdict.StopFailed);
        }

        /// <summary>The legacy sweep acts only on a positive count of ZERO other BRUTAL
        /// instances.</summary>
        internal static bool LegacyIsProvablyOrphaned(int? otherBrutalProcesses)
            => otherBrutalProcesses == 0;

        /// <summary>Count of BRUTAL processes, excluding ourselves.
        /// <c>null</c> when the snapshot fails.</summary>
        internal static int? CountOtherBrutalProcesses(
            Func<IEnumerable<(int Pid, string Name, int Session)>> enumerate,
            int selfPid,
            IReadOnlyCollection<string> brutalNames)
        {
            try
            {
                var all = enumerate();
                if (all == null) return null;
                int others = 0;
                foreach (var p in all)
                {
                    if (p.Pid == selfPid) continue;
                    if (!IsBrutal(p.Name, brutalNames)) continue;
                    others++;
                }
                return others;
            }
            catch { return null; }
        }

        /// <summary>Does <paramref name="imageName"/> match one of the given names,
        /// ignoring case.</summary>
        internal static bool IsBrutal(string? imageName, IReadOnlyCollection<string> brutalNames)
            => imageName != null && brutalNames.Any(b => string.Equals(b, imageName, StringComparison.OrdinalIgnoreCase));

        /// <summary>The image-name(s) this build can have, without <c>.exe</c>, as
        /// <c>Process.ProcessName</c> reports them: the assembly name and the
        /// current process name.</summary>
        internal static IReadOnlyCollection<string> BrutalProcessNames()
        {
            var names = new List<string>();
            // This falls back to a fixed name when the assembly name is null or cannot be read.
            try { names.Add(typeof(EtwUdpFlowMonitor).Assembly.GetName().Name ?? "TelneVia"); }
            catch { names.Add("TelneVia"); }
            try
            {
                using var self = Process.GetCurrentProcess();
                // The current process name is added only when it differs from the assembly name,
                // as with a renamed executable.
                if (!names.Contains(self.ProcessName, StringComparer.OrdinalIgnoreCase))
                    names.Add(self.ProcessName);
            }
            catch { }
            return names;
        }

        /// <summary>Every running process as (Pid, Name, Session). Name carries no
        /// <c>.exe</c>. Every <see cref="Process"/> is disposed.</summary>
        internal static IEnumerable<(int Pid, string Name, int Session)> EnumerateProcesses()
        {
            var procs = Process.GetProcesses();
            var list = new List<(int, string, int)>(procs.Length);
            // Reading a property of a process that has exited can throw. The finally still
            // disposes every handle, and CountOtherBrutalProcesses turns the exception into null.
            try
            {
                foreach (var p in procs) list.Add((p.Id, p.ProcessName, p.SessionId));
            }
            finally { foreach (var p in procs) { try { p.Dispose(); } catch { } } }
            return list;
        }

        /// <summary>Active ETW session names, or <c>null</c> when that could not be
        /// determined — distinct from "there are none".</summary>
        internal static IReadOnlyCollection<string>? ActiveSessionNames()
        {
            // ToList runs inside the try so a failure while enumerating also yields null.
            try { return TraceEventSession.GetActiveSessionNames().ToList(); } catch { return null; }
        }

        private static IReadOnlyCollection<string>? SafeList(Func<IReadOnlyCollection<string>?> list)
        {
            try { return list(); } catch { return null; }
        }

        // Name-only; failures are ignored.
        internal static void StopOrphanedSession(string name)
        {
            try
            {
                if (TraceEventSession.GetActiveSessionNames().Contains(name))
                    PresentEtwSource.StopSessionByName(name);
            }
            catch { }
        }

        private static int CurrentSessionId()
        {
            // On failure this falls back to session 0, which gives the name the suffix -0.
            try { using var p = Process.GetCurrentProcess(); return p.SessionId; }
            catch { return 0; }
        }

        private static bool IsPublic(byte[] b)
        {
            if (b.Length != 4) return false;
            // 0/8 covers the unspecified address 0.0.0.0.
            if (b[0] == 0 || b[0] == 127) return false;
            if (b[0] == 10) return false;
            if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return false;
            if (b[0] == 192 && b[1] == 168) return false;
            if (b[0] == 169 && b[1] == 254) return false;
            if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return false;
            // This also drops 240/4 and the limited broadcast address, not only multicast.
            if (b[0] >= 224) return false;
            return true;
        }

        private sealed class Agg
        {
            public int Port;
            public long Bytes;
            public long Packets;
            public DateTime LastSeenUtc;
            // Rate-window counters, rotated every RotationWindowSeconds so an
            // old burst doesn't permanently win against a live stream.
            public long WindowBytes;
            // The previous window's byte count, preserved at rotation. Stays zero
            // until the first rotation.
            public long PrevWindowBytes;
            public DateTime WindowStartUtc;
            // The previous window's LAST packet, captured at rotation (see
            // MatchFlow.Sustained).
            public DateTime PrevLastSeenUtc;
        }
    }
}
