using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace TelneVia.Services
{
    public static class DriverLatencyMonitor
    {
        internal const string SessionNamePrefix = "BrutalDriverLatency";

        // Keyed by the Windows session this process runs in.
        private static readonly int _windowsSessionId = CurrentSessionId();

        /// <summary>
        /// The name is per Windows session, so each session has its own name. In session 1 it is
        /// "BrutalDriverLatency-1".
        /// </summary>
        internal static string SessionName => SessionNamePrefix + "-" + _windowsSessionId;
        internal const uint FlagImageLoad = 0x04;
        internal const uint FlagDpc = 0x20;
        internal const uint FlagInterrupt = 0x40;
        /// <summary>
        /// This combines to 0x64: image loads, deferred calls and interrupts.
        /// </summary>
        internal const uint TraceFlags = FlagImageLoad | FlagDpc | FlagInterrupt;

        // Enough buffer to ride out a display present. The default set is small enough that a
        // brief stall can overrun it, which is exactly when the numbers matter most.
        internal const int BufferSizeKB = 64;
        /// <summary>
        /// With 64 KB per buffer and 256 buffers, min and max alike, the pool is fixed at 16 MB.
        /// </summary>
        internal const int Buffers = 256;

        private const uint EVENT_TRACE_CONTROL_QUERY = 0;
        private const uint EVENT_TRACE_CONTROL_STOP = 1;
        private const uint EVENT_TRACE_REAL_TIME_MODE = 0x100;
        private const uint EVENT_TRACE_SYSTEM_LOGGER_MODE = 0x2000000;
        private const uint WNODE_FLAG_TRACED_GUID = 0x20000;
        private const int TraceSystemTraceEnableFlagsInfo = 4;
        /// <summary>
        /// This is the byte room reserved for the logger name at offset 120, so a log file name
        /// offset would start at 120 + 2048 = 2168.
        /// </summary>
        private const int NameRoom = 2048;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int StartTraceW(out ulong sessionHandle, string sessionName, IntPtr properties);

        [DllImport("advapi32.dll")]
        private static extern int TraceSetInformation(ulong sessionHandle, int informationClass,
            IntPtr traceInformation, int informationLength);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int ControlTraceW(ulong sessionHandle, string sessionName, IntPtr properties,
            uint controlCode);

        internal static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(5);

        // The single entry point into driver-latency measurement. The window starts runs and asks
        // whether one is going; it does not hold the lifecycle state or join to the run directly.
        internal static readonly DriverLatencyEngine Runner = new DriverLatencyEngine(
            () => new KernelDriverLatencyTrace(SessionName), () => new StopwatchClock(),
            () => RecoveryMode.Active, ReadFacts, DrainTimeout);

        public static bool IsRunning => Runner.IsRunning;

        // The one way to start.
        public static Task<DriverLatencyReport> RunAsync(TimeSpan duration,
            DriverLatencyStopSignal stop, IProgress<DriverLatencyProgress> progress)
            => Runner.RunAsync(duration, stop, progress, ReadPlay);

        // What the window waits on before it closes or shuts down. It asks for the run to stop,
        // then waits for that run to finish for real — a concurrent run cannot replace the task
        // under it.
        public static Task ShutdownAsync() => Runner.ShutdownAsync();

        // ═══════════════════════ emergency stop ═══════════════════════

        // Marks the runner closing, stops whatever run is listening, then stops the session by
        // name as well, so it works across the thread that owns the run — that thread is parked
        // in a poll wait this instant. Both steps sit under one guard.
        public static void EmergencyStop() => EmergencyStop(Runner, () => StopSession(SessionName, out _));

        // The steps, against the runner and the by-name stop as values instead of the
        // statics, so the race between a close and a run that is still starting can be driven.
        internal static void EmergencyStop(DriverLatencyEngine runner, System.Action stopByName)
        {
            try
            {
                runner.RequestClose();
                stopByName();
            }
            catch { }
        }

        // Sweep away a session a crashed previous instance left behind. It never removes
        // the session this instance is driving, from another thread. Runs off the UI thread.
        public static void CleanupOrphanAtStartup()
        {
            // This is fire and forget. Any failure is swallowed so that startup never waits on or
            // fails from the sweep.
            _ = Task.Run(() =>
            {
                try { Runner.StopOrphanIfIdle(() => StopOrphanedSession(SessionName)); }
                catch { }
            });
        }

        // ─────────────── what the player is doing, from the same facts the window reads ───────────────
        internal static DriverLatencyPlay ReadPlay()
            => ReadPlay(() => LiveGameSignal.StateOf(MainWindow.Guardian),
                LiveGameSignal.EnumerateProcesses,
                () => AppAutoUpdateGate.QueryNotificationState(), LiveGameSignal.Shared);

        internal static DriverLatencyPlay ReadPlay(System.Func<LiveGameSignal.GuardianState?> guardian,
            System.Func<System.Collections.Generic.IEnumerable<LiveGameSignal.ProcessEntry>> enumerate,
            System.Func<AppAutoUpdateGate.QUNS> display, LiveGameSignal.SnapshotCache remember)
        {
            var taken = DateTime.UtcNow;
            var frame = LiveGameSignal.TakeSnapshot(enumerate, taken);
            remember?.Remember(frame);
            var facts = LiveGameSignal.Facts(guardian, frame, taken);
            AppAutoUpdateGate.QUNS state;
            // A display-state query that throws is treated as UNKNOWN and does not abort the play
            // read.
            try { state = display(); }
            catch { state = AppAutoUpdateGate.QUNS.UNKNOWN; }
            // With no snapshot, this stays null, meaning unknown, rather than false.
            bool? dataProcess = frame == null ? null
                : frame.Names.Values.Any(n => n != null && LiveGameSignal.PcGameNameSet.Contains(n));
            return DriverLatencyCheck.JudgePlay(facts.Guardian, facts.Emulator, dataProcess, state);
        }

        internal static DriverFileFacts ReadFacts(string path)
        {
            try
            {
                if (!System.IO.File.Exists(path)) return null;
                var info = FileVersionInfo.GetVersionInfo(path);
                return new DriverFileFacts(info.FileDescription, info.CompanyName, info.FileVersion);
            }
            catch { return null; }
        }

        // Stops a session by name if one is active.
        internal static void StopOrphanedSession(string name)
        {
            // Only a name that is listed as active is stopped, so a missing session is not an
            // error.
            try { if (TraceEventSession.GetActiveSessionNames().Contains(name)) StopSession(name, out _); }
            catch { }
        }

        private static int CurrentSessionId()
        {
            // If the session cannot be read, the name falls back to suffix 0.
            try { using var p = Process.GetCurrentProcess(); return p.SessionId; }
            catch { return 0; }
        }

        // ═══════════════════════ system logger properties, by hand ═══════════════════════
        //
        // EVENT_TRACE_PROPERTIES as laid out for a 64-bit process: WnodeHeader 0, BufferSize 48,
        // MinimumBuffers 52, MaximumBuffers 56, LogFileMode 64, FlushTimer 68,
        // LogFileNameOffset 112, LoggerNameOffset 116, names from 120, total 4216.

        internal static int StartSystemLogger(string name, uint flags)
        {
            const int size = 4216;
            var buffer = Marshal.AllocHGlobal(size);
            var enableBuffer = IntPtr.Zero;
            try
            {
                // The whole block is zeroed first, so every field not written below is zero.
                for (int i = 0; i < size; i += 4) Marshal.WriteInt32(buffer, i, 0);
                Marshal.WriteInt32(buffer, 0, size);                       // Wnode.BufferSize
                // A fresh GUID goes into Wnode.Guid on each start.
                Marshal.Copy(Guid.NewGuid().ToByteArray(), 0, buffer + 24, 16);
                Marshal.WriteInt32(buffer, 40, 1);                         // Wnode.ClientContext = QPC
                Marshal.WriteInt32(buffer, 44, (int)WNODE_FLAG_TRACED_GUID);      // Wnode.Flags
                Marshal.WriteInt32(buffer, 48, BufferSizeKB);
                Marshal.WriteInt32(buffer, 52, Buffers);                   // MinimumBuffers
                Marshal.WriteInt32(buffer, 56, Buffers);                   // MaximumBuffers
                Marshal.WriteInt32(buffer, 64,
                    (int)(EVENT_TRACE_SYSTEM_LOGGER_MODE | EVENT_TRACE_REAL_TIME_MODE)); // LogFileMode
                Marshal.WriteInt32(buffer, 68, 1);                         // FlushTimer
                Marshal.WriteInt32(buffer, 112, 0);                        // LogFileNameOffset
                Marshal.WriteInt32(buffer, 116, 120);                      // LoggerNameOffset
                var code = StartTraceW(out var sessionHandle, name, buffer);
                // The start failed, so no session exists and there is nothing to stop.
                if (code != 0) return code;

                enableBuffer = Marshal.AllocHGlobal(8);
                Marshal.WriteInt64(enableBuffer, flags);
                code = TraceSetInformation(sessionHandle, TraceSystemTraceEnableFlagsInfo, enableBuffer, 8);
                // The logger is already running but has no event flags, so it is stopped rather
                // than left holding the system logger.
                if (code != 0) StopSession(name, out _);
                return code;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                if (enableBuffer != IntPtr.Zero) Marshal.FreeHGlobal(enableBuffer);
            }
        }

        internal static bool StopSession(string name, out SessionLoss final)
            => Control(name, EVENT_TRACE_CONTROL_STOP, out final);

        // Counter read only — never records and never used as wait logic.
        internal static bool QuerySession(string name, out SessionLoss loss)
            => Control(name, EVENT_TRACE_CONTROL_QUERY, out loss);

        private static bool Control(string name, uint code, out SessionLoss loss)
        {
            loss = SessionLoss.None;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                const int size = 4216;
                buffer = Marshal.AllocHGlobal(size);
                // A query or stop needs the same header and name offsets as a start, but the
                // counters it returns are only read back.
                for (int i = 0; i < size; i += 4) Marshal.WriteInt32(buffer, i, 0);
                Marshal.WriteInt32(buffer, 0, size);
                Marshal.WriteInt32(buffer, 44, (int)WNODE_FLAG_TRACED_GUID);
                Marshal.WriteInt32(buffer, 112, DriverLatencyCheck.PropertiesSize + NameRoom); // LogFileNameOffset
                Marshal.WriteInt32(buffer, 116, 120);                      // LoggerNameOffset
                int status = ControlTraceW(0UL, name, buffer, code);
                if (status != 0) return false;
                // Only the fixed 120-byte part before the names is parsed for loss counters.
                var record = new byte[DriverLatencyCheck.PropertiesSize];
                Marshal.Copy(buffer, record, 0, record.Length);
                loss = DriverLatencyCheck.ParseLoss(record);
                return true;
            }
            catch { return false; }
            finally { if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer); }
        }
    }
}
