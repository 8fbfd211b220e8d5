using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace TelneVia.Services
{
    /// <summary>
    /// The read path: re-reads the <c>IO_WRITE_BYTES</c> of the identified sources,
    /// so the panel can show what else is writing the disk in the same
    /// window it shows BRUTAL's own count. Never elevates, never opens a
    /// handle with VM_READ, TERMINATE or SET_*, never writes a setting.
    ///
    /// ── Principle 1: silence is not a clean bill of health ────────────────────
    /// Every error miss — protected process, exited process, overtaken pid — is
    /// <c>null</c>: "couldn't look". <c>0</c> is a measurement (an idle source) and
    /// prints as <c>0 B</c>. The two are never conflated: a vanished reading that
    /// printed <c>0 B</c> would falsely clear a source, and presenting "I couldn't
    /// look" as "BITS has stopped" is the same lie.
    /// </summary>
    internal static class BackgroundWriteSampler
    {
        // ── Native surface ────────────────────────────────────────────────────

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

        /// <summary>
        /// Only PROCESS_QUERY_LIMITED_INFORMATION is ever requested here, so a refused open is
        /// treated as a miss, never as an error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessIoCounters(IntPtr h, out IoCounters counters);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(
            IntPtr h, out long creation, out long exit, out long kernel, out long user);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManagerW(string machine, string database, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool EnumServicesStatusExW(
            IntPtr scm, int infoLevel, uint serviceType, uint serviceState,
            IntPtr services, int bufSize, out int bytesNeeded, out int servicesReturned,
            ref int resumeHandle, string groupName);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr h);

        /// <summary>
        /// Access right for OpenSCManagerW; enumeration needs nothing stronger.
        /// </summary>
        private const uint ScManagerEnumerateService = 0x0004;
        /// <summary>
        /// Info level for EnumServicesStatusExW that returns ENUM_SERVICE_STATUS_PROCESS entries,
        /// the ones carrying a process id.
        /// </summary>
        private const int ScEnumProcessInfo = 0;
        /// <summary>
        /// SERVICE_WIN32 covers both own-process and shared-process services, so hosted services
        /// are included.
        /// </summary>
        private const uint ServiceWin32 = 0x00000030;
        private const uint ServiceActive = 0x00000001;
        private const int ErrorMoreData = 234;
        internal const uint QueryLimitedInformation = 0x00001000;

        /// <summary>
        /// Written and read only under HostGate; null until the first resolve.
        /// </summary>
        private static HostCache? _host;

        // ── Public surface ────────────────────────────────────────────────────

        /// <summary>
        /// One pass, all sources, NEVER throwing: a source whose sweep fails is recorded
        /// as <see cref="SourcePresence.CouldNotLook"/> and the others are still swept.
        ///
        /// <paramref name="neverOpen"/> is re-evaluated per process rather than captured once,
        /// so a process that refuses mid-sweep is excluded from the next read onwards rather
        /// than one sweep later.
        /// </summary>
        public static IReadOnlyList<SourceSweep> Sweep(
            IReadOnlyCollection<SessionProcess> snapshot,
            Func<IReadOnlyCollection<int>> neverOpen, DateTime nowUtc)
        {
            // One entry per configured source, in rule order, even when a source's sweep throws.
            var swept = new List<SourceSweep>(BackgroundWriteRules.Sources.Count);

            foreach (var source in BackgroundWriteRules.Sources)
            {
                try
                {
                    // Delivery Optimization lives inside a service host, so it is resolved through
                    // the service manager; every other source is matched by process name.
                    swept.Add(source == BackgroundWriter.DeliveryOptimization
                        ? DeliveryOptimization(snapshot, neverOpen, nowUtc)
                        : Launcher(source, snapshot, neverOpen));
                }
                catch
                {
                    // A throwing sweep is "couldn't look", never NotRunning: the empty read list
                    // must not pass as a measured zero.
                    swept.Add(new SourceSweep(source, SourcePresence.CouldNotLook, Array.Empty<ProcessRead>()));
                }
            }

            return swept;
        }

        private static SourceSweep Launcher(
            BackgroundWriter source, IReadOnlyCollection<SessionProcess> snapshot,
            Func<IReadOnlyCollection<int>> neverOpen)
        {
            var matching = BackgroundWriteRules.Matching(source, snapshot).ToList();

            if (matching.Count == 0)
            {
                // Not running is a measurement, and it is zero BYTES during the WINDOW,
                // not zero forever: a source that starts later is sampled fresh.
                // '0 B/s since detection' because this process was not running — not
                // 'BITS is writing nothing'.
                return new SourceSweep(source, SourcePresence.NotRunning, Array.Empty<ProcessRead>());
            }

            // EVERY process of the name, read rather than the first: taking one
            // would strand the others' bytes in the residue.
            var reads = matching
                .Select(p => Read(p.Pid, p.CreateTime, neverOpen))
                .ToList();

            return new SourceSweep(source, SourcePresence.Running, reads);
        }

        /// <summary>
        /// Delivery Optimization is found through the service manager: the host process
        /// is resolved from the active services and cached under <see cref="HostGate"/>
        /// for as long as the rules consider the cache valid.
        /// </summary>
        private static SourceSweep DeliveryOptimization(
            IReadOnlyCollection<SessionProcess> snapshot, Func<IReadOnlyCollection<int>> neverOpen,
            DateTime nowUtc)
        {
            SourcePresence presence;
            int pid;
            long createTime;

            lock (HostGate)
            {
                // ServicesSplit is a Lazy, so its registry and memory reads happen once, on the
                // first pass that reaches here, and under the gate.
                if (BackgroundWriteRules.HostCacheValid(
                        _host, snapshot, nowUtc, ServicesSplit.Value)
                    && _host is { } cached)
                {
                    presence = cached.Presence;
                    pid = cached.Pid;
                    createTime = cached.CreateTime;
                }
                else
                {
                    // ActiveServices may return null; ResolveHost receives that as-is, and its
                    // result replaces the cache even when it is not Running.
                    var (freshPresence, freshPid, freshCreateTime, fresh) =
                        BackgroundWriteRules.ResolveHost(ActiveServices(), snapshot, nowUtc);
                    _host = fresh;
                    presence = freshPresence;
                    pid = freshPid;
                    createTime = freshCreateTime;
                }
            }

            if (presence != SourcePresence.Running)
            {
                // Not-running is a measurement (zero BYTES during the window); a missing
                // host process is unprovable, never a measured zero.
                // 'The scan failed' must never render as 'DoSvc is stopped'.
                return new SourceSweep(
                    BackgroundWriter.DeliveryOptimization, presence, Array.Empty<ProcessRead>());
            }

            // The read happens outside the gate, so a slow or blocked process query never holds up
            // other sweeps waiting on the cache.
            var read = Read(pid, createTime, neverOpen);
            return new SourceSweep(BackgroundWriter.DeliveryOptimization,
                SourcePresence.Running, new[] { read });
        }

        /// <summary>
        /// Installed physical memory in bytes, or <c>null</c> when it cannot be read.
        /// One of the inputs to whether services run in their own host processes.
        /// </summary>
        private static ulong? TotalPhysicalBytes()
        {
            try
            {
                // GlobalMemoryStatusEx requires Length set to the struct size and fails if it is
                // not.
                var status = new MemoryStatusEx
                {
                    Length = (uint)Marshal.SizeOf<MemoryStatusEx>(),
                };
                return GlobalMemoryStatusEx(ref status) ? status.TotalPhys : null;
            }
            catch
            {
                return null;
            }
        }

        private static long? SplitThresholdKb()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control", writable: false);
                if (key == null)
                    return null;
                // GetValue hands REG_DWORD back as int and REG_QWORD as long, which is why only
                // those two types are accepted.
                var value = key.GetValue("SvcHostSplitThresholdInKB");
                // The policy default is 3.5 GB when the value is ABSENT; a PRESENT
                // non-DWORD value is type abuse, never a licence for the default.
                return value switch
                {
                    null => BackgroundWriteRules.DefaultSplitThresholdKb,
                    int i => (uint)i,
                    long l => l,
                    _ => null,
                };
            }
            catch
            {
                return null;
            }
        }

        private static int? DoSvcSplitDisable()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Services\DoSvc", writable: false);
                if (key == null)
                    return 0; // service absent
                // An ABSENT value is the default (0); a PRESENT non-DWORD value
                // proves nothing.
                var value = key.GetValue("SvcHostSplitDisable");
                // Only a DWORD (int) is accepted; a QWORD or string yields null, meaning unknown.
                return value switch
                {
                    null => 0,
                    int i => i,
                    _ => null,
                };
            }
            catch
            {
                return null;
            }
        }

        private static string? ProductType()
        {
            try
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\ProductOptions", writable: false);
                // A missing key or a non-string value both come back as null.
                return key?.GetValue("ProductType") as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Read one process's written bytes, confirming its identity by (pid, create-time).
        /// Returns a <see cref="ProcessRead"/> carrying <c>null</c> for every miss — a process
        /// on the <paramref name="neverOpen"/> list, a protected process, an exited one, or a
        /// pid the OS has since reused. <paramref name="neverOpen"/> is consulted inside the
        /// <c>try</c>, so a provider that throws yields a miss rather than escaping to
        /// <see cref="Sweep"/>. If the process exits between the queries its handle keeps
        /// reporting its last counters, indistinguishable from a live read.
        /// </summary>
        internal static ProcessRead Read(
            int pid, long snapshotCreateTime, Func<IReadOnlyCollection<int>> neverOpen)
        {
            // Every early return hands back this same null-bytes read, so callers see one shape
            // for any miss.
            var miss = new ProcessRead(pid, snapshotCreateTime, WriteBytes: null);

            // The rule needs a CreateTime because pids are reusable — a snapshotCreateTime of 0 is a
            // caller without one. Unattributable, so "couldn't look", never a measured zero.
            if (pid <= 0 || snapshotCreateTime == 0L)
                return miss;

            var handle = IntPtr.Zero;
            try
            {
                // Consult the never-open list BEFORE the handle is opened, so a refused
                // process touches nothing at all.
                if (neverOpen().Contains(pid))
                    return miss;

                // Not inheritable, so no child process ever receives the handle.
                handle = OpenProcess(QueryLimitedInformation, inherit: false, pid);
                // ACCESS_DENIED is a privilege-honest miss: a protected process or one
                // across the session boundary refuses even this right, and that is a
                // KNOWN gap ("couldn't look").
                if (handle == IntPtr.Zero)
                    return miss;

                // Identity, then the read under the same handle. If the pid was recycled the
                // create time no longer matches the snapshot and nothing is read.
                if (!GetProcessTimes(handle, out var create, out _, out _, out _)
                    || create != snapshotCreateTime)
                    return miss;

                // GetProcessIoCounters is reached through the
                // PROCESS_QUERY_LIMITED_INFORMATION handle already held.
                if (!GetProcessIoCounters(handle, out var counters))
                    return miss;

                // Only WriteTransferCount is kept: total bytes written since the process started,
                // not a rate.
                return new ProcessRead(pid, snapshotCreateTime, counters.WriteTransferCount);
            }
            catch
            {
                return miss;
            }
            finally
            {
                // Best-effort cleanup must never surface as an exception out of a read.
                if (handle != IntPtr.Zero)
                {
                    try { CloseHandle(handle); } catch { }
                }
            }
        }

        /// <summary>
        /// The active Win32 services as (name, pid), or <c>null</c> if the question could
        /// not be asked. Fresh per enumeration, never cached; the buffer is sized and
        /// RE-sized from bytes-needed until the query stops reporting ERROR_MORE_DATA, and
        /// only successful enumerations are returned as data. The batch is a structure
        /// ARRAY, read by a fixed stride. Reach: SERVICE_WIN32, ACTIVE only, bounded retry.
        /// </summary>
        internal static List<(string Name, int Pid)>? ActiveServices()
        {
            var scm = IntPtr.Zero;
            var buffer = IntPtr.Zero;
            try
            {
                scm = OpenSCManagerW(null, null, ScManagerEnumerateService);
                if (scm == IntPtr.Zero)
                    return null;

                // Names with a recorded pid of 0 are kept too, so callers can see a service that
                // is active but has no process.
                var services = new List<(string, int)>();
                int resumeHandle = 0;
                int bufferSize = 0;
                int structSize = Marshal.SizeOf<EnumServiceStatusProcess>();

                // Capped at 16 tries so a service list that keeps growing between calls cannot
                // loop forever; running out returns null.
                for (int attempt = 0; attempt < 16; attempt++)
                {
                    // The first call passes a null buffer of size 0 only to learn bytesNeeded.
                    var ok = EnumServicesStatusExW(
                        scm, ScEnumProcessInfo, ServiceWin32, ServiceActive,
                        buffer, bufferSize, out var bytesNeeded, out var returned, ref resumeHandle, null);
                    // Read the error straight away, before any other interop call can overwrite
                    // it.
                    var error = ok ? 0 : Marshal.GetLastWin32Error();
                    if (!ok && error != ErrorMoreData)
                        return null;

                    // Entries are read only when a buffer exists; the sizing call returns none.
                    for (int i = 0; i < returned && buffer != IntPtr.Zero; i++)
                    {
                        // Entries sit at a fixed stride of structSize; the name strings they point
                        // at live later in the same buffer, so it must stay allocated until they
                        // are copied.
                        var entry = Marshal.PtrToStructure<EnumServiceStatusProcess>(
                            IntPtr.Add(buffer, i * structSize));
                        var name = entry.ServiceName != IntPtr.Zero
                            ? Marshal.PtrToStringUni(entry.ServiceName) : null;
                        // Record the OBSERVED pid — 0 means the service records no process.
                        if (!string.IsNullOrEmpty(name))
                            services.Add((name, (int)entry.Status.ProcessId));
                    }

                    if (ok)
                        return services; // data only after a successful enumeration

                    // ERROR_MORE_DATA: bytes-needed names the smallest sufficient
                    // buffer (never less than 16 KB is allocated). A 234 that names no
                    // buffer cannot progress, so the question is unanswered rather than
                    // looped on.
                    if (bytesNeeded <= 0)
                        return null;
                    // The old buffer is freed before the new one is allocated; the finally
                    // releases whichever buffer is current.
                    if (buffer != IntPtr.Zero)
                        Marshal.FreeHGlobal(buffer);
                    // Never below 16 KB; e.g. a reported need of 9000 bytes still allocates 16384.
                    bufferSize = Math.Max(bytesNeeded, 16 * 1024);
                    buffer = Marshal.AllocHGlobal(bufferSize);
                }

                return null;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Also frees the buffer when the loop exits early through a return or an
                // exception.
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
                if (scm != IntPtr.Zero)
                {
                    try { CloseServiceHandle(scm); } catch { }
                }
            }
        }

        /// <summary>
        /// Guards the Delivery Optimization host cache; a fresh resolve, service query
        /// included, runs under the same gate so reads and writes never interleave.
        /// </summary>
        private static readonly object HostGate = new();

        /// <summary>
        /// Whether services run in their own host processes on this machine, decided once
        /// from installed memory, the split threshold, DoSvc's opt-out and the product type.
        /// </summary>
        internal static readonly Lazy<bool> ServicesSplit = new(() =>
            BackgroundWriteRules.ServicesSplit(
                TotalPhysicalBytes(), SplitThresholdKb(), DoSvcSplitDisable(), ProductType()));

        /// <summary>
        /// Field order and widths must match ENUM_SERVICE_STATUS_PROCESSW, since entries are read
        /// at Marshal.SizeOf strides.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct EnumServiceStatusProcess
        {
            public IntPtr ServiceName;
            public IntPtr DisplayName;
            public ServiceStatusProcess Status;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ServiceStatusProcess
        {
            public uint ServiceType;
            public uint CurrentState;
            public uint ControlsAccepted;
            public uint Win32ExitCode;
            public uint ServiceSpecificExitCode;
            public uint CheckPoint;
            public uint WaitHint;
            public uint ProcessId;
            public uint ServiceFlags;
        }

        /// <summary>
        /// Mirrors IO_COUNTERS: six 64-bit counters in this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IoCounters
        {
            public ulong ReadOperationCount;
            public ulong WriteOperationCount;
            public ulong OtherOperationCount;
            public ulong ReadTransferCount;
            public ulong WriteTransferCount;
            public ulong OtherTransferCount;
        }

        /// <summary>
        /// Mirrors MEMORYSTATUSEX; Length must be set before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }
    }
}
