using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TelneVia.Services;

/// <summary>
/// Running-app watchdog: closes the apps on the player's own list while they are running.
/// Each listed name is judged first: hard-no processes and protected emulators or games are
/// refused, and apps on the never-close list are left running. If the never-close list could
/// not be read, nothing closes. A batch in which the microphone or camera is in use, or in which
/// that use could not be checked, is left running.
///
/// Each running instance is opened once when it is found. Its image name and creation time are
/// read from that handle. Before terminating it, a second terminate-capable handle is opened and
/// the creation time is compared again. A process that has exited, or a different process that
/// now owns the pid, is counted as already gone and is never killed.
/// </summary>
internal static class ProcessWatchdog
{
    // OpenProcess access rights.
    private const uint PROCESS_TERMINATE = 1;                   // winnt.h
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 4096;
    // GetExitCodeProcess reports STILL_ACTIVE (STATUS_PENDING 0x103) while the process runs.
    private const uint STILL_ACTIVE = 259;

    // kernel32 process APIs.
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint h);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(nint h, out uint code);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(nint h, out long creation, out long exitTime,
                                               out long kernel, out long user);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(nint h, uint exitCode);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
        SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint h, int flags,
        System.Text.StringBuilder name, ref int size);

    // ERROR_INVALID_PARAMETER (87): the Win32 open error for a PID with no live process behind it.
    private const int ERROR_INVALID_PARAMETER = 87;

    /// <summary>
    /// The outcome of judging one process name. No process is touched by the judgment itself.
    /// </summary>
    internal enum Verdict
    {
        /// <summary>Refused by the hard-no rules or as a protected emulator or game process.</summary>
        Refused,
        /// <summary>On the player's never-close list. It is left running and counted.</summary>
        KeptByPlayer,
        /// <summary>The never-close list itself could not be read, so nothing is closed.</summary>
        ListUnreadable,
        /// <summary>Fine to close.</summary>
        Close,
    }

    /// <summary>
    /// The per-name judgment. The first rule that applies wins:
    /// BackgroundCage.DenyReason (Refused), then a protected emulator or game process (Refused),
    /// then an unread list (ListUnreadable), then the player's never-close list (KeptByPlayer),
    /// and otherwise close.
    /// </summary>
    internal static (Verdict, string) Decide(string processName, NeverCloseList.Snapshot list)
    {
        // A null name is trimmed like any other, so the checks below never receive null.
        string name = (processName ?? "").Trim();
        // The hard-no rules come first.
        string deny = BackgroundCage.DenyReason(name);
        if (deny != null)
            return (Verdict.Refused, deny);
        // The emulator and game protected set gets its own refusal line.
        if (RegistryOptimizer.ProtectedProcesses.Contains(name))
            return (Verdict.Refused, "an emulator or game process");
        // A null list counts as unreadable. This check sits after the refusals, so protected names
        // are still counted as refused while the list is unreadable.
        if (list == null || !list.Known)
            return (Verdict.ListUnreadable, "your never-close list couldn't be read");
        if (list.Keeps(name))
            return (Verdict.KeptByPlayer, "on your never-close list");
        return (Verdict.Close, "");
    }

    /// <summary>
    /// The distinct listed names that the hard rules would let close, judged against an absent
    /// never-close list.
    /// </summary>
    internal static IReadOnlyList<string> Closable(IEnumerable<string> targets) =>
        targets.Where(n => Decide(n, NeverCloseList.Empty(NeverCloseList.ReadState.Absent)).Item1 == Verdict.Close)
               .Distinct(StringComparer.OrdinalIgnoreCase)
               .ToList();

    /// <summary>
    /// Finds the running processes with this name. Each one is snapshotted by its own image name
    /// and creation time. A process that dies during discovery is skipped.
    /// </summary>
    internal static IReadOnlyList<IRunning> FindRunning(string name)
    {
        System.Diagnostics.Process[] found;
        // GetProcessesByName expects the name without ".exe". If the enumeration throws, the
        // target counts as not running.
        try { found = System.Diagnostics.Process.GetProcessesByName(name); }
        catch { return Array.Empty<IRunning>(); }
        var running = new List<IRunning>(found.Length);
        foreach (var p in found)
        {
            try
            {
                string listed;
                // ProcessName throws once the process has exited. The fallback still lets Snapshot
                // read the image name from the pid.
                try { listed = p.ProcessName; } catch { listed = ""; }
                // p.Id or Snapshot throwing here drops the instance, and it is not counted at all.
                running.Add(Snapshot(p.Id, listed));
            }
            catch { /* process died between discovery and judgment — skip it */ }
            finally { p.Dispose(); }
        }
        return running;
    }

    /// <summary>
    /// Opens the process with PROCESS_QUERY_LIMITED_INFORMATION. It then reads the process's own
    /// image name and creation time. The handle is kept by the returned instance. When the open
    /// fails, the listed name comes back with no handle and creation time 0, so it can never be
    /// closed.
    /// </summary>
    internal static IRunning Snapshot(int pid, string listedName)
    {
        // If the open fails, the instance carries no handle and creation time 0. Close then
        // returns Failed and never kills it.
        nint h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == nint.Zero)
            return new LiveProcess(pid, listedName, 0L, nint.Zero);
        try
        {
            // A failed creation-time read stays 0, and 0 means unverifiable.
            long created = GetProcessTimes(h, out long c, out _, out _, out _) ? c : 0L;
            (string name, long created) id = Identity(listedName, ImageName(h), created);
            return new LiveProcess(pid, id.name, id.created, h);
        }
        catch
        {
            // Closing the handle here means a failure after the open does not leak it.
            CloseHandle(h);
            return new LiveProcess(pid, listedName, 0L, nint.Zero);
        }
    }

    /// <summary>
    /// The identity a running instance is judged with. This is its image name and creation time
    /// when the image name could be read. Otherwise it is the listed name with creation time 0,
    /// which the close treats as unverifiable.
    /// </summary>
    internal static (string name, long created) Identity(string listedName, string imageName, long created)
        => imageName is { Length: > 0 } image ? (image, created) : (listedName, 0L);

    /// <summary>
    /// The running process's own image name without ".exe", read from its open handle.
    /// Null when unreadable.
    /// </summary>
    private static string ImageName(nint h)
    {
        try
        {
            // A path longer than this buffer makes the query fail. The result is null, so Identity
            // falls back to the listed name with creation time 0, and that instance can never be
            // closed.
            var sb = new System.Text.StringBuilder(1024);
            int size = sb.Capacity;
            if (!QueryFullProcessImageName(h, 0, sb, ref size))
                return null;
            // size comes back as the number of characters written. For "C:\Apps\Tool.EXE" this
            // yields "Tool.EXE", and the next step gives "Tool".
            string file = Path.GetFileName(sb.ToString(0, size));
            return file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? file[..^4] : file;
        }
        catch { return null; }
    }

    /// <summary>
    /// Whether the verified name of a discovered process is the listed target.
    /// Names are trimmed and compared case-insensitively.
    /// </summary>
    internal static bool IsTarget(string judgedName, string target) =>
        string.Equals((judgedName ?? "").Trim(), (target ?? "").Trim(),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The outcome of one close attempt. An already-gone target is never reported as closed.
    /// </summary>
    internal enum CloseOutcome { Failed, Closed, AlreadyGone }

    /// <summary>
    /// One live process behind a discovered name. It is abstracted so the close can be tested
    /// without real processes.
    /// </summary>
    internal interface IRunning : IDisposable
    {
        /// <summary>The process's image name, verified from the open handle at snapshot.</summary>
        string Name { get; }
        /// <summary>The pid the enumeration found.</summary>
        int Pid { get; }
        /// <summary>Re-verify the process, then terminate it.</summary>
        CloseOutcome Close();
    }

    /// <summary>
    /// One pass over the listed targets. It finds the running instances of each target, judges
    /// each one, and closes the Close verdicts through the media guard. Every found instance is
    /// then disposed. The dependencies are injected: find looks up the instances, list is the
    /// never-close snapshot, media checks microphone or camera use over the candidate pids, and
    /// note reports refused and kept apps once per name.
    /// </summary>
    internal static Tally Run(IEnumerable<string> targets,
        Func<string, IReadOnlyList<IRunning>> find, NeverCloseList.Snapshot list,
        Func<IReadOnlyList<int>, MediaInUse.Verdict> media,
        Action<string>? note = null)
    {
        var t = new Tally();
        // Notes are de-duplicated per pass only, so each new Run reports again.
        var noted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in targets)
        {
            IReadOnlyList<IRunning> instances;
            // A throwing lookup skips only this target. Earlier and later targets in the pass are
            // unaffected.
            try { instances = find(raw); }
            catch { continue; } // one target's enumeration failing closes nothing, counts nothing
            var toClose = new List<IRunning>();
            foreach (var p in instances)
            {
                try
                {
                    string n = p.Name;
                    // Enumerated by this name, but the instance verifies as a different image:
                    // the target is counted as gone and never closed.
                    if (!IsTarget(n, raw)) { t.AlreadyGone++; continue; }
                    var (verdict, reason) = Decide(n, list);
                    switch (verdict)
                    {
                        case Verdict.Close:
                            toClose.Add(p);
                            break;
                        case Verdict.KeptByPlayer:
                            t.KeptByPlayer++;
                            // One set serves both notes, and it compares names case-insensitively.
                            // Each name is reported at most once per pass, whichever verdict comes
                            // first.
                            if (noted.Add(n)) note?.Invoke($"⑥ Left running: {n} ({reason})");
                            break;
                        case Verdict.ListUnreadable:
                            t.ListUnreadable++;
                            break;
                        default: // Refused
                            t.Refused++;
                            if (noted.Add(n)) note?.Invoke("⑥ Refused to close " + n + ": " + reason);
                            break;
                    }
                }
                catch { t.Failed++; }
            }
            // The close runs before the finally that disposes. Disposing first would zero every
            // _judged handle, and Close would then return Failed for every instance.
            try { CloseApp(toClose, media, t); }
            finally
            {
                foreach (var p in instances) // every found instance is released exactly once
                {
                    try { p.Dispose(); }
                    catch { /* best-effort release */ }
                }
            }
        }
        return t;
    }

    /// <summary>
    /// The close itself. The media guard judges the whole batch before any member is closed.
    /// If the microphone or camera is in use, the batch is kept as in use. If the guard does not
    /// allow closing, the batch is kept as unchecked. Otherwise each candidate is closed and
    /// counted by its outcome.
    /// </summary>
    private static void CloseApp(List<IRunning> toClose, Func<IReadOnlyList<int>, MediaInUse.Verdict> media, Tally t)
    {
        // An empty batch never calls the media guard.
        if (toClose.Count == 0) return;
        MediaInUse.Verdict verdict;
        // A throwing guard is treated as Unknown. The batch then falls to the MayClose check
        // rather than being closed.
        try { verdict = media(toClose.Select(p => p.Pid).ToList()); }
        catch { verdict = MediaInUse.Verdict.Unknown; }
        // InUse is checked before MayClose, so a batch reported in use is counted as in use even
        // if the verdict also forbids closing.
        if (verdict.Use == MediaInUse.Use.InUse) { t.KeptInUse += toClose.Count; return; }
        if (!verdict.MayClose) { t.KeptUnchecked += toClose.Count; return; }
        foreach (IRunning p in toClose)
        {
            try
            {
                switch (p.Close())
                {
                    case CloseOutcome.Closed: t.Closed++; break;           // terminated
                    case CloseOutcome.AlreadyGone: t.AlreadyGone++; break; // exited or replaced between snapshot and close
                    default: t.Failed++; break;                            // could not be verified or terminated
                }
            }
            catch { t.Failed++; }
        }
    }

    /// <summary>
    /// The activity line for one pass's tally. Only the nonzero parts appear.
    /// </summary>
    internal static string Describe(Tally t)
    {
        // An unreadable list gives every non-refused name ListUnreadable, so Closed is 0 in such a
        // pass. This line therefore takes precedence and reports only the refusals beside it.
        if (t.ListUnreadable > 0)
            return "⑥ Closed nothing: your never-close list couldn't be read" +
                $" ({t.ListUnreadable} listed app" + (t.ListUnreadable == 1 ? "" : "s") + " left running)" +
                (t.Refused > 0 ? $" · refused {t.Refused} (protected)" : "");
        // AlreadyGone is left out of this sum. A pass in which every found instance had exited or
        // been replaced reads as "none running".
        if (t.Closed + t.KeptByPlayer + t.KeptInUse + t.KeptUnchecked + t.Refused + t.Failed == 0)
            return "⑥ None of the listed apps were running";
        // The closed count always appears, even when it is 0, so the line never starts with a kept
        // or refused part.
        var parts = new List<string> { $"closed {t.Closed}" };
        if (t.KeptByPlayer > 0) parts.Add($"left {t.KeptByPlayer} running (your never-close list)");
        if (t.KeptInUse > 0) parts.Add($"left {t.KeptInUse} running (using the microphone or camera)");
        if (t.KeptUnchecked > 0) parts.Add($"left {t.KeptUnchecked} running (couldn't check microphone or camera use)");
        if (t.Refused > 0) parts.Add($"refused {t.Refused} (protected)");
        if (t.Failed > 0) parts.Add($"{t.Failed} couldn't be closed");
        return "⑥ Listed apps: " + string.Join(" · ", parts);
    }

    /// <summary>One pass's tally — the meaning of each number lives in Describe above.</summary>
    internal sealed class Tally
    {
        public int Closed { get; set; }
        public int KeptByPlayer { get; set; }
        public int Refused { get; set; }
        public int ListUnreadable { get; set; }
        public int KeptInUse { get; set; }     // mic/camera in use — left running
        public int KeptUnchecked { get; set; } // mic/camera use could not be checked — left running
        public int Failed { get; set; }
        public int AlreadyGone { get; set; }   // exited or replaced before the close — not an error
    }

    /// <summary>
    /// One live instance behind a discovered name. It keeps the query handle opened at snapshot.
    /// The close opens a terminate-capable handle and verifies the creation time before
    /// terminating.
    /// </summary>
    private sealed class LiveProcess : IRunning
    {
        private readonly int _pid;
        private readonly long _created; // judged-at creation time; 0 = unverifiable (Close refuses)
        /// <summary>
        /// While this query handle stays open, Windows keeps the process object alive and does not
        /// reuse its pid. That is why it is held from snapshot until Dispose, rather than reopened
        /// at close.
        /// </summary>
        private nint _judged;

        internal LiveProcess(int pid, string name, long created, nint judged)
        { _pid = pid; Name = name; _created = created; _judged = judged; }

        public string Name { get; }
        public int Pid => _pid;

        public CloseOutcome Close()
        {
            // This is also the state after Dispose, so a Close after Dispose returns Failed.
            if (_judged == nint.Zero)
                return CloseOutcome.Failed; // no handle was opened at snapshot — no kill
            return CloseVerified(_created,
                () => OpenForClose(_pid));
        }

        public void Dispose()
        {
            // Dispose can run more than once, and only the first call closes the handle.
            if (_judged == nint.Zero) return;
            CloseHandle(_judged);
            _judged = nint.Zero;
        }
    }

    /// <summary>
    /// The close's own handle. Verification and termination both go through it.
    /// </summary>
    internal interface IKillHandle : IDisposable
    {
        /// <summary>STILL_ACTIVE from the exit code — null when the read itself fails.</summary>
        bool? StillRunning { get; }
        /// <summary>Creation time from GetProcessTimes — 0 when unreadable.</summary>
        long Created { get; }
        /// <summary>TerminateProcess with code 1, on this same handle. False when it fails.</summary>
        bool Terminate();
    }

    /// <summary>Production IKillHandle over the kernel32 process APIs.</summary>
    private sealed class KillHandle : IKillHandle
    {
        private nint _h;
        internal KillHandle(nint h) => _h = h;

        public bool? StillRunning =>
            GetExitCodeProcess(_h, out uint code) ? code == STILL_ACTIVE : null;
        public long Created =>
            GetProcessTimes(_h, out long c, out _, out _, out _) ? c : 0L;
        /// <summary>
        /// Exit code 1 is passed to TerminateProcess as the killed process's exit code.
        /// </summary>
        public bool Terminate() => TerminateProcess(_h, 1);

        public void Dispose()
        {
            if (_h == nint.Zero) return;
            CloseHandle(_h);
            _h = nint.Zero;
        }
    }

    /// <summary>
    /// The testable close core. It returns Failed if the identity is unverifiable (creation time
    /// 0). If no handle opens, it returns AlreadyGone when the pid has no process behind it, and
    /// Failed otherwise. If the process has exited or another process now owns the pid (the
    /// creation time differs), it returns AlreadyGone. Otherwise it terminates on the same handle.
    /// A failed terminate counts as AlreadyGone only if the process is then known to have exited.
    /// </summary>
    internal static CloseOutcome CloseVerified(long judgedCreated, Func<(IKillHandle handle, bool alreadyGone)> open)
    {
        // Creation time 0 is the marker that Snapshot could not read this instance's identity.
        // Without a known creation time there is nothing to compare against, so no open or kill is
        // tried.
        if (judgedCreated <= 0L) return CloseOutcome.Failed; // unverifiable identity — no kill, no already-gone claim
        var (h, alreadyGone) = open();
        if (h == null) return alreadyGone ? CloseOutcome.AlreadyGone : CloseOutcome.Failed;
        using (h)
        {
            bool? running = h.StillRunning;
            if (running == null) return CloseOutcome.Failed; // the handle itself is unreadable — no kill
            if (!running.Value) return CloseOutcome.AlreadyGone; // exited while its pid stayed reserved
            // Exit is checked before creation time. A process that has exited but still has open
            // handles keeps its pid and creation time, so comparing times alone would not tell
            // that it is gone.
            if (h.Created != judgedCreated) return CloseOutcome.AlreadyGone; // a different process owns the pid now
            if (h.Terminate()) return CloseOutcome.Closed;
            // TerminateProcess can fail because the process is already exiting. Only a definite
            // "not running" turns that failure into AlreadyGone. An unreadable exit code stays
            // Failed.
            running = h.StillRunning;
            return running == false ? CloseOutcome.AlreadyGone : CloseOutcome.Failed;
        }
    }

    /// <summary>
    /// Opens a terminate-capable handle to a pid. If the open fails, <c>alreadyGone</c> is true
    /// exactly when Windows refused because the pid has no process behind it.
    /// </summary>
    internal static (IKillHandle handle, bool alreadyGone) OpenForClose(int pid)
    {
        // The query right is needed as well, because verification reads the exit code and creation
        // time through this same handle.
        nint h = OpenProcess(PROCESS_TERMINATE | PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h != nint.Zero) return (new KillHandle(h), false);
        // The last Win32 error has to be read right after OpenProcess. Any other interop call in
        // between could overwrite it. Errors other than 87, such as access denied, give Failed
        // rather than AlreadyGone.
        return (null, System.Runtime.InteropServices.Marshal.GetLastWin32Error() == ERROR_INVALID_PARAMETER);
    }
}
