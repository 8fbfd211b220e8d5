/*
 * Captures machine-wide metrics into a SystemSnapshot, turns a before/after pair into a text
 * summary, and saves or reloads that result as JSON. CaptureSnapshot runs each probe in its own
 * try, so one failing counter logs "skipped" and leaves its field at the default while the others
 * still fill in. Results are written under _dataDir with FilePrefix plus a local timestamp, and
 * LoadLatestResult looks only at files matching that same prefix, so it reads back what SaveResult
 * wrote.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace TelneVia.Services
{
    /// <summary>
    /// Every numeric field defaults to 0 and stays there when its probe fails, so a 0 here can mean
    /// either a real reading or a skipped check.
    /// </summary>
    public class SystemSnapshot
    {
        public string Timestamp { get; set; } = "";
        public string Label { get; set; } = "";
        public int AvailableRamMB { get; set; }
        public double CpuUsagePercent { get; set; }
        public int RunningProcesses { get; set; }
        public int RunningServices { get; set; }
        public double DiskReadMBps { get; set; }
        public double DiskWriteMBps { get; set; }
        public long ContextSwitchesPerSec { get; set; }
        public int HandleCount { get; set; }
        public int ThreadCount { get; set; }
    }

    public class BenchmarkResult
    {
        public SystemSnapshot Before { get; set; } = new();
        public SystemSnapshot After { get; set; } = new();
        public string Summary { get; set; } = "";
    }

    public class BenchmarkService
    {
        public event Action<string>? OnLog;

        // The file name pattern lives HERE so whatever writes and reads these files
        // can never disagree about what this tool wrote.
        internal const string FilePrefix = "benchmark_";

        private readonly string _dataDir;

        /// <summary>
        /// Uses BRUTAL\benchmarks under local application data; the internal constructor lets a
        /// different directory be supplied instead.
        /// </summary>
        public BenchmarkService()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "benchmarks"))
        {
        }

        internal BenchmarkService(string dataDir)
        {
            _dataDir = dataDir;
        }

        private void Log(string msg) => OnLog?.Invoke(msg);

        /// <summary>
        /// Blocks the calling thread for at least 2.5 seconds: 1000 ms for CPU, 1000 ms for disk
        /// and 500 ms for context switches, run one after another.
        /// </summary>
        public SystemSnapshot CaptureSnapshot(string label)
        {
            Log("▸ Capturing snapshot: " + label + "...");

            var snapshot = new SystemSnapshot
            {
                Timestamp = LocalStamp.Now("yyyy-MM-dd HH:mm:ss"),
                Label = label
            };

            // Available RAM
            try
            {
                using var ramCounter = new PerformanceCounter("Memory", "Available MBytes");
                snapshot.AvailableRamMB = (int)ramCounter.NextValue();
                Log($"  Available RAM: {snapshot.AvailableRamMB} MB");
            }
            catch { Log("  RAM check skipped"); }

            // CPU usage
            try
            {
                using var cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                // A rate counter's first NextValue only sets a baseline, so the real reading is
                // the second call, taken after the sleep.
                cpuCounter.NextValue();
                Thread.Sleep(1000);
                snapshot.CpuUsagePercent = Math.Round(cpuCounter.NextValue(), 1);
                Log($"  CPU usage: {snapshot.CpuUsagePercent}%");
            }
            catch { Log("  CPU check skipped"); }

            // Process count
            try
            {
                var processes = Process.GetProcesses();
                try
                {
                    // Counts every process returned, even ones whose threads or handles cannot be
                    // read below.
                    snapshot.RunningProcesses = processes.Length;
                    int threads = 0, handles = 0;
                    foreach (var p in processes)
                    {
                        // A process that exits or refuses access adds nothing to the totals, but
                        // the loop still continues with the rest.
                        try { threads += p.Threads.Count; handles += p.HandleCount; } catch { }
                    }
                    snapshot.ThreadCount = threads;
                    snapshot.HandleCount = handles;
                    Log($"  Processes: {snapshot.RunningProcesses}, Threads: {snapshot.ThreadCount}, Handles: {snapshot.HandleCount}");
                }
                finally { foreach (var p in processes) p.Dispose(); }
            }
            catch { Log("  Process count skipped"); }

            // Service count
            try
            {
                var services = System.ServiceProcess.ServiceController.GetServices();
                try
                {
                    int running = 0;
                    foreach (var s in services)
                    {
                        // A service whose status cannot be read is treated as not running.
                        try { if (s.Status == System.ServiceProcess.ServiceControllerStatus.Running) running++; }
                        catch { }
                    }
                    snapshot.RunningServices = running;
                }
                finally { foreach (var s in services) s.Dispose(); }
                Log($"  Running services: {snapshot.RunningServices}");
            }
            catch { Log("  Service count skipped"); }

            // Disk I/O — snapshot counters around a 1 s window.
            try
            {
                using var readCounter = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", "_Total");
                using var writeCounter = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", "_Total");
                readCounter.NextValue(); writeCounter.NextValue();
                Thread.Sleep(1000);
                // Converts bytes per second to MB per second by dividing by 1,048,576, so
                // 5,242,880 B/s becomes 5.0.
                snapshot.DiskReadMBps = Math.Round(readCounter.NextValue() / (1024.0 * 1024.0), 1);
                snapshot.DiskWriteMBps = Math.Round(writeCounter.NextValue() / (1024.0 * 1024.0), 1);
                Log($"  Disk I/O: Read {snapshot.DiskReadMBps} MB/s, Write {snapshot.DiskWriteMBps} MB/s");
            }
            catch { Log("  Disk I/O check skipped"); }

            // Context switches
            try
            {
                using var csCounter = new PerformanceCounter("System", "Context Switches/sec");
                csCounter.NextValue();
                Thread.Sleep(500);
                // The cast drops any fractional part of the rate.
                snapshot.ContextSwitchesPerSec = (long)csCounter.NextValue();
                Log($"  Context switches: {snapshot.ContextSwitchesPerSec}/sec");
            }
            catch { Log("  Context switch check skipped"); }

            Log("  Snapshot complete: " + label);
            return snapshot;
        }

        public BenchmarkResult Compare(SystemSnapshot before, SystemSnapshot after)
        {
            var result = new BenchmarkResult { Before = before, After = after };
            var summary = new List<string>();

            // A positive delta means more RAM is available after than before, which the summary
            // labels as RAM freed.
            int ramDelta = after.AvailableRamMB - before.AvailableRamMB;
            double cpuDelta = after.CpuUsagePercent - before.CpuUsagePercent;
            int procDelta = after.RunningProcesses - before.RunningProcesses;
            int svcDelta = after.RunningServices - before.RunningServices;
            int threadDelta = after.ThreadCount - before.ThreadCount;

            // Negative deltas already carry their minus sign from formatting, so only the sign
            // shown for non-negative values differs. Here a zero change prints as "+0 MB", while
            // the lines below print zero with no sign.
            summary.Add($"RAM freed: {(ramDelta >= 0 ? "+" : "")}{ramDelta} MB ({before.AvailableRamMB} → {after.AvailableRamMB})");
            // For example, CPU going from 12.4 to 9.1 gives a delta of -3.3, and this line prints
            // "CPU usage: -3.3% (12.4% → 9.1%)".
            summary.Add($"CPU usage: {(cpuDelta <= 0 ? "" : "+")}{cpuDelta:F1}% ({before.CpuUsagePercent}% → {after.CpuUsagePercent}%)");
            summary.Add($"Processes: {(procDelta <= 0 ? "" : "+")}{procDelta} ({before.RunningProcesses} → {after.RunningProcesses})");
            summary.Add($"Services: {(svcDelta <= 0 ? "" : "+")}{svcDelta} ({before.RunningServices} → {after.RunningServices})");
            summary.Add($"Threads: {(threadDelta <= 0 ? "" : "+")}{threadDelta} ({before.ThreadCount} → {after.ThreadCount})");
            // Handles and context switches are shown only as before → after, with no delta.
            summary.Add($"Handles: {before.HandleCount} → {after.HandleCount}");
            summary.Add($"Context switches: {before.ContextSwitchesPerSec} → {after.ContextSwitchesPerSec}/sec");

            result.Summary = string.Join("\n", summary);
            return result;
        }

        public void SaveResult(BenchmarkResult result)
        {
            // Any failure to create the directory, serialize or write is swallowed. The method
            // returns nothing and logs nothing, so a caller cannot tell whether the file was
            // written.
            try
            {
                Directory.CreateDirectory(_dataDir);
                var filePath = Path.Combine(_dataDir, FilePrefix + LocalStamp.Now("yyyyMMdd_HHmmss") + ".json");
                // Fresh options per call — no shared mutable state.
                var json = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(filePath, json);
            }
            catch { }
        }

        public BenchmarkResult? LoadLatestResult()
        {
            try
            {
                if (!Directory.Exists(_dataDir)) return null;
                // Only files named with FilePrefix and a .json extension are considered, and the
                // first one LocalStamp.NewestFirst returns is used.
                var latestFile = LocalStamp.NewestFirst(Directory.GetFiles(_dataDir, FilePrefix + "*.json"), FilePrefix).FirstOrDefault();
                if (latestFile == null) return null;

                var json = File.ReadAllText(latestFile);
                // A read or parse failure returns null, exactly as if no saved result existed.
                return JsonSerializer.Deserialize<BenchmarkResult>(json, SecurityHelper.SafeJsonOptions);
            }
            catch { return null; }
        }
    }
}
