using System.IO;
using System.Text;

namespace TelneVia.Services;

/// <summary>
/// Work the Inno uninstaller cannot do safely through DeleteFile/DeleteDirs, run before those deletes:
/// stopping what a removal would leave running, removing the startup task, protocol handler, QoS
/// policies and staged installers, optionally reverting the settings this app changed, and finally
/// removing the protected data root.
///
/// <para>
/// Appends its log to brutal-uninstall-cleanup.log in the temp folder.
/// </para>
/// </summary>
public static class UninstallCleanup
{
    public const string Flag = "--uninstall-cleanup";

    /// <summary>
    /// Asks the cleanup to also revert the settings this app changed.
    /// </summary>
    public const string RestoreFlag = "--restore-settings";

    public static bool IsRequested(string[] args)
        => args is not null && Array.Exists(args, a => string.Equals(a, Flag, StringComparison.OrdinalIgnoreCase));

    public static bool RestoreRequested(string[] args)
        => args is not null && Array.Exists(args, a => string.Equals(a, RestoreFlag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True for a QoS policy key this app is known to own: names ending in "_brutal" or starting
    /// with "BRUTAL_PC_".
    /// </summary>
    internal static bool IsOurQosPolicy(string keyName)
        => keyName.EndsWith("_brutal", StringComparison.OrdinalIgnoreCase)
           || keyName.StartsWith("BRUTAL_PC_", StringComparison.OrdinalIgnoreCase);

    private static void Log(string line)
    {
        // The log is buffered in memory and written once at the end, so a crash before WriteLog
        // loses it.
        try { _log.AppendLine($"[{DateTime.Now:HH:mm:ss}] {line}"); } catch { }
    }

    /// <returns>0 — cleanup is best-effort and an error here must never block the uninstall itself.</returns>
    public static int Run(bool restoreSettings)
    {
        Log($"uninstall cleanup starting (restoreSettings={restoreSettings})");

        // Wrapped because a failing step must not strand ANY later step, while still being
        // logged, not swallowed.
        void Try(string what, Action a)
        {
            try { a(); }
            catch (Exception ex) { Log($"  ! {what}: {ex.GetType().Name} — {ex.Message}"); }
        }

        // Steps run in a fixed order and each one is caught on its own, so any failure leaves the
        // later steps to run.
        Try("scheduled task", () =>
        {
            Log(StartupTaskService.Disable() ? "  removed scheduled task TelneVia_Startup" : "  scheduled task not present");
        });

        Try("tunnel service", () =>
        {
            WireGuardController.EmergencyTeardown();
            Log("  tore down any Smart Route tunnel service");
        });

        Try("trace sessions", () =>
        {
            // The active list is null when the query itself fails; the fixed session names are
            // stopped regardless.
            IEnumerable<string>? active;
            // The query is caught separately so a failing query still lets the fixed session names
            // be stopped.
            try { active = Microsoft.Diagnostics.Tracing.Session.TraceEventSession.GetActiveSessionNames().ToList(); }
            catch { active = null; }
            foreach (var session in TraceSessionsToStop(active))
                Log(PresentEtwSource.StopSessionByName(session)
                    ? "  no trace session " + session + " left running"
                    : "  could not stop trace session " + session);
        });

        Try("uri scheme", () =>
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\brutal", throwOnMissingSubKey: false);
            Log("  unregistered the brutal:// protocol handler");
        });

        Try("QoS policies", () =>
        {
            using var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Policies\Microsoft\Windows\QoS", writable: true);
            if (k is null) { Log("  no QoS policy root"); return; }
            int n = 0;
            foreach (var name in k.GetSubKeyNames())
            {
                // Only keys matching this app's naming are removed; other QoS policies under the
                // same root are left alone.
                if (!IsOurQosPolicy(name)) continue;
                try { k.DeleteSubKeyTree(name, throwOnMissingSubKey: false); n++; }
                catch { /* locked or ACL-protected — skip, do not abort the rest */ }
            }
            Log($"  removed {n} QoS policy key(s) we had written");
        });

        Try("staged installers", () =>
        {
            var updates = Path.Combine(WindowsSecurity.ProtectedDataRoot, "Updates");
            if (Directory.Exists(updates)) { Directory.Delete(updates, true); Log("  deleted staged update installers"); }
            else Log("  no staged installers");
        });

        // Reverting happens before the protected data root is deleted, since the restore steps may
        // read state stored there.
        if (restoreSettings)
        {
            Try("optimization modules", () =>
            {
                new RegistryOptimizer().RestoreAllDefaults();
                Log("  reverted optimization modules from their signed rollback manifests");
            });
            Try("demoted services", () =>
            {
                int n = StartupManagerService.RestoreAllDemotedServices();
                Log($"  restored {n} demoted service start type(s)");
            });
            Try("DNS", () =>
            {
                var doh = new DohService();
                var hosts = new HostsBlockService();
                bool dohActive = doh.IsApplied();
                bool hostsActive = hosts.IsApplied();
                if (!dohActive && !hostsActive) { Log("  no DNS change of ours to revert"); return; }

                // Each revert restores its own captured "before". When both are applied, the one
                // captured later is reverted first; a missing capture time counts as the earliest.
                bool hostsFirst = hostsActive
                                  && (!dohActive
                                      || (hosts.SnapshotTimeUtc ?? DateTime.MinValue) >= (doh.SnapshotTimeUtc ?? DateTime.MinValue));
                bool ok = true;
                if (hostsFirst) ok &= hosts.Revert();
                // Blocks on the async revert; this path runs on the uninstall's own thread with no
                // UI loop.
                if (dohActive) ok &= doh.RevertAsync().GetAwaiter().GetResult();
                if (hostsActive && !hostsFirst) ok &= hosts.Revert();
                Log(ok ? "  reverted DNS to its captured prior setting" : "  DNS revert did not complete (see the DNS log)");
            });
        }
        else
        {
            Log("  user chose to KEEP their tuning — optimization modules, service start types and DNS left as they are");
        }

        // Removed last, after every step that might still need files under it.
        Try("protected data root", () =>
        {
            var root = WindowsSecurity.ProtectedDataRoot;
            if (!Directory.Exists(root)) { Log("  no protected data root"); return; }
            Directory.Delete(root, true);
            Log("  removed the admin-only ProgramData tree");
        });

        Log("uninstall cleanup finished");
        WriteLog();
        return 0;
    }

    /// <summary>
    /// The trace sessions the uninstall must stop. <paramref name="active"/> is null when the
    /// active-session query itself failed; the fixed names are stopped regardless. Otherwise every
    /// active session of this app's own families is added.
    /// </summary>
    internal static List<string> TraceSessionsToStop(IEnumerable<string>? active)
    {
        var names = new List<string>();
        // Duplicates are skipped so a session in both the fixed and active lists is stopped only
        // once.
        void Add(string n) { if (!names.Contains(n)) names.Add(n); }
        Add(EtwUdpFlowMonitor.SessionName);
        Add("BrutalGpnNetMon");
        // Without the active list the family prefixes cannot be matched, so only each family's
        // known fixed name is added.
        if (active is null)
        {
            // Active list unavailable — the fixed names are the floor.
            Add(PresentEtwSource.SessionName);
            Add(DriverLatencyMonitor.SessionName);
            return names;
        }
        foreach (var s in active)
        {
            // The owned families: EtwUdpFlowMonitor's own names, and the frame-sensor and
            // driver-latency sessions matched by their prefixes.
            if (EtwUdpFlowMonitor.IsOurSessionName(s) || s.StartsWith("BrutalFrameSensor", StringComparison.Ordinal)
                || s.StartsWith("BrutalDriverLatency", StringComparison.Ordinal)) Add(s);
        }
        return names;
    }

    private static readonly StringBuilder _log = new();
    private static void WriteLog()
    {
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "brutal-uninstall-cleanup.log"), _log.ToString()); }
        catch { }
    }
}
