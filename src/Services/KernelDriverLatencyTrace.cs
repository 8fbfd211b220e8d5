using System;
using System.ComponentModel;
using System.Threading;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;

namespace TelneVia.Services
{
    // The one place that touches a real session. Every decision about what it returns is made in
    // DriverLatencyCheck; this only moves values across faithfully.
    internal sealed class KernelDriverLatencyTrace : IDriverLatencyTrace
    {
        internal static readonly (string Event, LatencyKind Kind)[] TimedEvents =
        {
            ("PerfInfoDPC", LatencyKind.Dpc),
            ("PerfInfoTimerDPC", LatencyKind.Dpc),
            ("PerfInfoISR", LatencyKind.Isr),
        };

        private readonly string _name;
        private ETWTraceEventSource _source;
        private Thread _worker;
        private readonly ManualResetEventSlim _ended = new ManualResetEventSlim(false);

        public KernelDriverLatencyTrace(string name) => _name = name;

        public bool Ended => _ended.IsSet;

        public void StopOrphan() => DriverLatencyMonitor.StopOrphanedSession(_name);

        public void Start(DriverLatencyAggregator sink)
        {
            int code = DriverLatencyMonitor.StartSystemLogger(_name, DriverLatencyMonitor.TraceFlags);
            // A nonzero status is raised as a Win32Exception, so the engine can classify it and
            // turn it into an HRESULT through CodeOf.
            if (code != 0) throw new Win32Exception(code);
            var source = new ETWTraceEventSource(_name, TraceEventSourceType.Session);
            _source = source;
            Subscribe(new KernelRoutineEvents(source.Kernel), sink);
            _worker = new Thread(() =>
            {
                // This blocks until the session stops or the source is disposed. _ended is set
                // even if Process throws.
                try { source.Process(); }
                catch { }
                finally { try { _ended.Set(); } catch { } }
            }) { IsBackground = true, Name = "BRUTAL-DriverLatency" };
            _worker.Start();
        }

        // Which kernel events are taken as time, and from what. One place, so the set cannot drift.
        internal static void Subscribe(IRoutineEvents events, DriverLatencyAggregator sink)
        {
            foreach (var wanted in TimedEvents)
            {
                var kind = wanted.Kind;
                events.OnRoutine(wanted.Event, (routine, ms) => sink.Record(kind, routine, ms));
            }
            events.OnKernelImage((imageBase, size, path) => sink.AddModule(imageBase, size, path));
        }

        public bool Query(out SessionLoss loss) => DriverLatencyMonitor.QuerySession(_name, out loss);

        public bool Stop(out SessionLoss final) => DriverLatencyMonitor.StopSession(_name, out final);

        // A session nobody is listening to never reports its tail, and must never be allowed to
        // hang shutdown.
        public bool WaitDrained(TimeSpan timeout)
        {
            // The reader was never started, so there is no tail to wait for.
            if (_worker == null) return true;
            try { return _ended.Wait(timeout); } catch { return false; }
        }

        // Events the consumer itself lost.
        public long ConsumerLost
        {
            get { try { return _source?.EventsLost ?? 0; } catch { return 0; } }
        }

        public void Close()
        {
            // Disposed, then the reader thread is given a short while to finish.
            try { _source?.Dispose(); } catch { }
            // The join is capped at 1.5 s, so a stuck reader cannot hold Close up indefinitely.
            if (!_ended.IsSet) { try { _worker?.Join(1500); } catch { } }
        }
    }

    // The adapter between the kernel parser and the aggregator.
    internal sealed class KernelRoutineEvents : IRoutineEvents
    {
        private readonly KernelTraceEventParser _parser;

        public KernelRoutineEvents(KernelTraceEventParser parser) => _parser = parser;

        public void OnRoutine(string eventName, System.Action<ulong, double> handler)
        {
            // Looked up by name, so the event list stays in one table; interrupt events and
            // deferred-call events differ only in their data type.
            var type = typeof(KernelTraceEventParser);
            var evt = type.GetEvent(eventName);
            // An unknown name throws at subscription time, and Start surfaces that as a start
            // failure.
            if (evt == null) throw new MissingMemberException("KernelTraceEventParser", eventName);
            // Interrupt events carry ISRTraceData and every other event is treated as
            // DPCTraceData. Both forward the routine address and elapsed milliseconds.
            var del = evt.EventHandlerType == typeof(System.Action<ISRTraceData>)
                ? (Delegate)new System.Action<ISRTraceData>(x => handler(x.Routine, x.ElapsedTimeMSec))
                : new System.Action<DPCTraceData>(x => handler(x.Routine, x.ElapsedTimeMSec));
            evt.AddEventHandler(_parser, del);
        }

        public void OnKernelImage(System.Action<ulong, long, string> handler)
        {
            var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Images already loaded when tracing began arrive as DCStart, and later ones arrive as
            // ImageLoad. Both are needed for a full module map.
            _parser.ImageDCStart += d =>
            {
                // Only images in kernel address space are taken.
                if (d.ImageBase < 0xFFFF800000000000UL) return;
                handler(d.ImageBase, d.ImageSize, DriverLatencyCheck.ToWin32Path(d.FileName, windir));
            };
            _parser.ImageLoad += d =>
            {
                if (d.ImageBase < 0xFFFF800000000000UL) return;
                handler(d.ImageBase, d.ImageSize, DriverLatencyCheck.ToWin32Path(d.FileName, windir));
            };
        }
    }
}
