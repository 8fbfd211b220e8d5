using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TelneVia.Services;

/// <summary>
/// Puts "Start with Windows" on the Task Scheduler and keeps the registration healthy:
///  - Visible to the user. Failures come back as a StartupTaskResult that Explain turns into
///    plain language for the caller to show; nothing here throws at a switch.
///  - Guarded. Nothing is registered unless the installed executable sits in a folder only
///    administrators can change.
///  - Elevated. The logon task runs with highest privileges (TASK_RUNLEVEL_HIGHEST) through the
///    signed-in user's interactive token, so there is no UAC prompt at each sign-in.
///  - Healable. SelfHeal retires the per-user Run entry earlier builds wrote, repoints the task
///    after an update or move, and removes it when the registered path is no longer protected.
/// Works over late-bound COM ("Schedule.Service") through the dynamic binder.
/// </summary>
public static class StartupTaskService
{
    private const string TaskName = "TelneVia_Startup";
    private const string LegacyRunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string LegacyApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    private const string LegacyValueName = "TelneVia";

    /// <summary>True when the task exists in the root task folder and is enabled.</summary>
    public static bool IsEnabled()
    {
        dynamic? service = null, folder = null, task = null;
        try
        {
            service = CreateService();
            if (service == null) return false;
            folder = service.GetFolder(@"\");
            task = folder.GetTask(TaskName);
            // Any failure, including a missing task, reads as "not enabled".
            return (bool)task.Enabled;
        }
        catch
        {
            return false;
        }
        finally
        {
            Release(task); Release(folder); Release(service);
        }
    }

    /// <summary>
    /// Registers (or updates) the logon task. A registration failure is reported, never thrown
    /// (callers hold switches that must not bounce back), and nothing is written while installed
    /// at a location another account could control.
    /// </summary>
    public static StartupTaskResult Enable()
    {
        // The running executable's path is the one checked and the one registered, so the task
        // always points at the copy that passed the check.
        string exe = Environment.ProcessPath!;
        var location = WindowsSecurity.CheckInstalledExecutable(exe);
        switch (location.Trust)
        {
            case InstallTrust.OutsideProgramFiles:
                return new StartupTaskResult(StartupTaskOutcome.OutsideProgramFiles, location.Location);

            case InstallTrust.WritableByUnprivileged:
                return new StartupTaskResult(StartupTaskOutcome.InstallFolderWritable, location.Location, location.Principal);

            case InstallTrust.Protected:
                break;

            // Any trust value not handled above registers nothing.
            default:
                return new StartupTaskResult(StartupTaskOutcome.Failed);
        }

        dynamic? service = null, root = null, definition = null, logon = null, settings = null, action = null;
        try
        {
            try { service = CreateService(); }
            catch (Exception ex) { return new StartupTaskResult(StartupTaskOutcome.SchedulerUnavailable, null, Describe(ex)); }
            if (service == null)
                return new StartupTaskResult(StartupTaskOutcome.SchedulerUnavailable);

            root = service.GetFolder(@"\");
            definition = service.NewTask(0);

            dynamic info = definition.RegistrationInfo;
            info.Description = "Launches BRUTAL Optimizer (elevated) at sign-in, minimized to the system tray.";
            dynamic principal = definition.Principal;
            // Run level 1 (highest) is what lets the app start elevated at sign-in without a UAC
            // prompt. This is why Enable refuses any install folder that is not protected.
            principal.RunLevel = 1;                      // TASK_RUNLEVEL_HIGHEST

            dynamic triggers = definition.Triggers;
            logon = triggers.Create(9);                  // TASK_TRIGGER_LOGON
            // The trigger is bound to this account only, so other users signing in do not start
            // the app.
            logon.UserId = Environment.UserDomainName + "\\" + Environment.UserName;
            // The app starts ten seconds after sign-in, not at once.
            logon.Delay = "PT10S";

            settings = definition.Settings;
            settings.DisallowStartIfOnBatteries = false;
            settings.StopIfGoingOnBatteries = false;
            // PT0S means no time limit. Without it, Task Scheduler would stop the tray app after
            // its default run time.
            settings.ExecutionTimeLimit = "PT0S";
            // A second trigger while the app is still running does not start another copy.
            settings.MultipleInstances = 2;              // TASK_INSTANCES_IGNORE_NEW

            dynamic actions = definition.Actions;
            action = actions.Create(0);                  // TASK_ACTION_EXEC
            action.Path = exe;
            action.Arguments = "--minimized";

            // Flags 6 mean create-or-update, so an existing task of the same name is overwritten
            // rather than rejected. Logon type 3 (interactive token) with no user or password runs
            // the task in the signed-in user's own session without storing a password.
            root.RegisterTaskDefinition(TaskName, definition, 6, null, null, 3, null);   // TASK_CREATE_OR_UPDATE, LOGON_INTERACTIVE_TOKEN
            // The autostart registrations earlier builds left (HKCU\...\Run, plus its StartupApproved
            // companion) are retired so they stop firing alongside the task.
            CleanLegacyRunEntry();
            return new StartupTaskResult(StartupTaskOutcome.Done);
        }
        catch (Exception ex)
        {
            return new StartupTaskResult(StartupTaskOutcome.RegistrationRefused, null, Describe(ex));
        }
        finally
        {
            // Objects obtained from the definition are released before the definition, and the
            // service last.
            Release(action); Release(settings); Release(logon);
            Release(definition); Release(root); Release(service);
        }
    }

    /// <summary>
    /// What the first-run startup screen does when the user accepts "Start with Windows".
    ///
    /// Declines outright anything that isn't a first run that can still take the offer:
    ///  - recovery mode: a prompt there would write a setting nothing short of a normal launch
    ///    could later clear;
    ///  - a task that is already registered: it is left as it is;
    ///  - no Task Scheduler: neither answer can be kept.
    /// Otherwise the task is registered through Enable, with all of its checks.
    /// </summary>
    public static StartupTaskResult EnableChosenAtFirstRun()
    {
        // In recovery mode nothing is written, so a normal launch is the only place this setting
        // is created.
        if (RecoveryMode.Suppressed(RecoveryWriter.StartupTaskFirstRun))
            return new StartupTaskResult(StartupTaskOutcome.SkippedInRecoveryMode);

        var existing = FindTask();
        if (existing == TaskPresence.Present)
            return new StartupTaskResult(StartupTaskOutcome.AlreadyRegistered);

        // An unanswerable Task Scheduler is reported as unavailable, so nothing is registered over
        // a task that may exist.
        if (existing == TaskPresence.Unknown)
            return new StartupTaskResult(StartupTaskOutcome.SchedulerUnavailable);

        return Enable();
    }

    /// <summary>
    /// Whether the task is registered: Present, Absent when Task Scheduler reports it missing,
    /// and Unknown when Task Scheduler can't be asked.
    /// </summary>
    public static TaskPresence FindTask()
    {
        dynamic? service = null, folder = null, task = null;
        try
        {
            service = CreateService();
            if (service == null) return TaskPresence.Unknown;
            folder = service.GetFolder(@"\");
            try
            {
                task = folder.GetTask(TaskName);
                return TaskPresence.Present;
            }
            catch (Exception ex) when (IsNotFound(ex))
            {
                return TaskPresence.Absent;
            }
        }
        catch
        {
            // Any failure other than "not found" leaves presence undecided. First-run callers then
            // decline rather than risk overwriting a task they could not see.
            return TaskPresence.Unknown;
        }
        finally
        {
            Release(task); Release(folder); Release(service);
        }
    }

    private static bool IsNotFound(Exception ex)
    {
        // Late-bound calls can surface the COM error wrapped in TargetInvocationException. Only
        // the inner HRESULT tells "task missing" apart from other failures.
        var e = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
        return e.HResult == unchecked((int)0x80070002)      // ERROR_FILE_NOT_FOUND
            || e.HResult == unchecked((int)0x80070003);     // ERROR_PATH_NOT_FOUND
    }

    /// <summary>
    /// Whether the startup screen may offer to create the task at all: there is no task yet, the
    /// install is protected, and this copy runs as the signed-in user. Kept apart from the probes
    /// so it can be tested directly.
    /// </summary>
    internal static bool FirstRunOfferable(
        TaskPresence task,
        InstallTrust install,
        bool? runsAsSignedInUser)
    {
        // A null answer for the session user counts as "no", so an unknown identity never gets the
        // offer.
        return task == TaskPresence.Absent
            && install == InstallTrust.Protected
            && runsAsSignedInUser == true;
    }

    /// <summary>
    /// Whether this machine has a task to offer at first run. Any failure while probing counts as
    /// "no offer".
    /// </summary>
    public static bool CanOfferAtFirstRun()
    {
        try
        {
            var task   = FindTask();
            var folder = WindowsSecurity.CheckInstalledExecutable(Environment.ProcessPath!);
            return FirstRunOfferable(task, folder.Trust, RunsAsSignedInUser());
        }
        catch { return false; }
    }

    /// <summary>
    /// True when this copy runs as the account signed in to the session, false when it runs as
    /// somebody else, and null when that can't be established.
    /// </summary>
    private static bool? RunsAsSignedInUser()
    {
        string? user = SessionString(wtsUserName);
        string? domain = SessionString(wtsDomainName);
        // Without a session user name, identity cannot be compared, so the answer is null rather
        // than false.
        if (string.IsNullOrEmpty(user)) return null;

        // Names compare case-insensitively. An empty session domain matches any domain, and only
        // the user name must agree.
        return string.Equals(user, Environment.UserName, StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrEmpty(domain)
                || string.Equals(domain, Environment.UserDomainName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads one string item of the current session through wtsapi32; the buffer it returns is
    /// freed with WTSFreeMemory.
    /// </summary>
    private static string? SessionString(int infoClass)
    {
        IntPtr buffer = IntPtr.Zero;
        try
        {
            // A zero server handle means the local server. The byte count is not needed because
            // the string is NUL-terminated.
            if (!WTSQuerySessionInformationW(IntPtr.Zero, WTS_CURRENT_SESSION, infoClass, out buffer, out int bytes))
                return null;
            return Marshal.PtrToStringUni(buffer);
        }
        catch { return null; }
        finally
        {
            // The buffer is freed even when reading the string fails. Freeing errors are swallowed
            // so the query still returns a result.
            if (buffer != IntPtr.Zero) { try { WTSFreeMemory(buffer); } catch { } }
        }
    }

    private const int wtsUserName = 5;       // WTSUserName
    private const int wtsDomainName = 7;     // WTSDomainName
    private const int WTS_CURRENT_SESSION = -1;

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformationW(
        IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    /// <summary>
    /// Where the installer suggests installing, so the switch's explanation can quote the
    /// absolute folder instead of a generic "under Program Files".
    /// </summary>
    public static string DefaultInstallFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BRUTAL Optimizer");

    /// <summary>
    /// Turns a startup-task result into plain language for the toggle's caller. Quotes the
    /// absolute installed folder (or the suggested install folder) and says what to do next.
    /// </summary>
    public static string Explain(StartupTaskResult result, bool enabling) => result.Outcome switch
    {
        StartupTaskOutcome.OutsideProgramFiles =>
            "Start with Windows works when BRUTAL Optimizer is installed in Program Files. This copy is installed in:\n\n"
            + result.Location + "\n\n"
            + "To turn it on, uninstall BRUTAL Optimizer, then install it again and keep the suggested folder ("
            + DefaultInstallFolder + "). Your licence stays on this PC.",

        StartupTaskOutcome.InstallFolderWritable =>
            "Start with Windows needs BRUTAL Optimizer's folder to be changeable by administrators "
            + "only. On this PC " + result.Detail + " can also change:\n\n"
            + result.Location + "\n\n"
            + "Restoring that folder's default Windows permissions lets you turn this on.",

        StartupTaskOutcome.SchedulerUnavailable =>
            "Windows Task Scheduler didn't respond, so the startup task couldn't be "
            + (enabling ? "created" : "removed") + ". Check that the Task Scheduler service is running "
            + "(services.msc), then try again." + Detail(result),

        StartupTaskOutcome.RegistrationRefused =>
            "Windows didn't accept the startup task." + Detail(result)
            + "\n\nIf security software is installed, it may be holding back new scheduled tasks — allow "
            + "BRUTAL Optimizer there and try again.",

        StartupTaskOutcome.AlreadyRegistered =>
            "A Start with Windows task is already set up on this PC, possibly for another account, so it was left as it is.",

        StartupTaskOutcome.SkippedInRecoveryMode =>
            "Start with Windows isn't set up while BRUTAL Optimizer runs in recovery mode. You can turn it on in "
            + "Settings after a normal launch.",

        _ => "Could not update the Windows startup task."
    };

    /// <summary>
    /// An empty or blank detail adds nothing, so the message never ends in stray blank lines.
    /// </summary>
    private static string Detail(StartupTaskResult r) =>
        string.IsNullOrWhiteSpace(r.Detail) ? "" : "\n\n" + r.Detail;

    private static string Describe(Exception ex)
    {
        // Late-bound COM calls often wrap the real COM failure in TargetInvocationException;
        // unwrap one level so the detail shows the COM failure code.
        var e = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
        // The HRESULT is printed as eight hex digits. For example, -2147024891 shows as
        // 0x80070005.
        return $"{SecurityHelper.SanitizeError(e)} (0x{e.HResult:X8})";
    }

    /// <summary>True if the task was removed or didn't exist. Never throws.</summary>
    public static bool Disable()
    {
        dynamic? service = null, folder = null;
        try
        {
            service = CreateService();
            if (service == null) return false;
            folder = service.GetFolder(@"\");
            // A failed delete is swallowed, so the legacy registry cleanup runs whether or not the
            // task existed.
            try { folder.DeleteTask(TaskName, 0); } catch { /* already gone - still clean the legacy entry */ }
            CleanLegacyRunEntry();
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            Release(folder); Release(service);
        }
    }

    /// <summary>
    /// Repairs the task after an update or a move, and retires the per-user Run entry an older
    /// launch left behind.
    /// </summary>
    public static void SelfHeal()
    {
        // Recovery mode leaves the startup registration alone.
        if (RecoveryMode.Suppressed(RecoveryWriter.StartupTaskSelfHeal)) return;

        try
        {
            // The legacy entry is checked before it is cleaned, because whether it existed decides
            // below whether the task is created for the first time.
            bool hadLegacy = HasLegacyRunEntry();
            if (hadLegacy) CleanLegacyRunEntry();

            string? registered = GetTaskExePath(out bool taskExists, out bool taskEnabled);
            if (!taskExists)
            {
                // Enable repeats every install-location check, so migrating an old entry never
                // registers from an unprotected folder.
                if (hadLegacy) Enable();   // carry the old autostart record onto the new mechanism
                return;
            }

            // Don't leave an "elevated at every sign-in" registration behind pointing at a folder
            // that isn't protected.
            if (!WindowsSecurity.IsProtectedInstalledExecutable(registered))
            {
                Disable();
                return;
            }

            string exe = Environment.ProcessPath!;
            if (!string.IsNullOrEmpty(exe)
                && WindowsSecurity.IsProtectedInstalledExecutable(exe)
                && !string.Equals(registered, exe, StringComparison.OrdinalIgnoreCase))
            {
                // An enabled task is registered again in full; a disabled one only gets its path updated.
                if (taskEnabled) Enable();
                else             UpdateActionPath(exe);
            }
        }
        catch
        {
            // Best effort - a damaged Task Scheduler state must never stop a normal launch.
        }
    }

    /// <summary>
    /// Reads the registered action path, whether the task exists at all, and whether it is
    /// enabled.
    /// </summary>
    private static string? GetTaskExePath(out bool taskExists, out bool taskEnabled)
    {
        taskExists = false;
        taskEnabled = false;
        dynamic? service = null, folder = null, task = null;
        try
        {
            service = CreateService();
            if (service == null) return null;
            folder = service.GetFolder(@"\");
            // Task presence is inferred from whether GetTask throws, so every failure here is
            // treated the same way.
            task = folder.GetTask(TaskName);                 // throws if the task doesn't exist
            taskExists = true;
            taskEnabled = (bool)task.Enabled;
            // Task Scheduler collections are one-based, so Item(1) is the first action, the one
            // Enable creates.
            return (string)task.Definition.Actions.Item(1).Path;
        }
        catch
        {
            // Any failure leaves the out values at whatever was set before it. A read failure
            // after GetTask can therefore report an existing task with a null path.
            return null;
        }
        finally
        {
            Release(task); Release(folder); Release(service);
        }
    }

    private static void UpdateActionPath(string exe)
    {
        dynamic? service = null, folder = null, task = null, definition = null, action = null;
        try
        {
            service = CreateService();
            if (service == null) return;
            folder = service.GetFolder(@"\");
            task = folder.GetTask(TaskName);
            definition = task.Definition;
            action = definition.Actions.Item(1);
            // Only the path is changed, and arguments, trigger and enabled state are kept.
            // Re-registering is what makes the change stick.
            action.Path = exe;
            // Re-register to persist the new path.
            folder.RegisterTaskDefinition(TaskName, definition, 6, null, null, 3, null);   // TASK_CREATE_OR_UPDATE, LOGON_INTERACTIVE_TOKEN
        }
        catch
        {
            // Best effort - the task may have been deleted between the check and the update.
        }
        finally
        {
            Release(action); Release(definition); Release(task); Release(folder); Release(service);
        }
    }

    // ---------------------------------------------------------------------
    // Legacy per-user autostart: an HKCU\...\Run value + its Task-Manager "enabled" byte.
    // The current mechanism is the Task Scheduler task above; these helpers only exist to
    // retire records earlier builds left behind.
    // ---------------------------------------------------------------------
    private static bool HasLegacyRunEntry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(LegacyRunKey, writable: false);
            return key?.GetValue(LegacyValueName) != null;
        }
        catch { return false; }
    }

    private static void CleanLegacyRunEntry()
    {
        try
        {
            using (var run = Registry.CurrentUser.OpenSubKey(LegacyRunKey, writable: true))
                run?.DeleteValue(LegacyValueName, false);
            using (var approved = Registry.CurrentUser.OpenSubKey(LegacyApprovedKey, writable: true))
                approved?.DeleteValue(LegacyValueName, false);
        }
        catch { /* best effort */ }
    }

    private static object? CreateService()
    {
        // Late-bound COM: Task Scheduler is reached through its ProgID and the dynamic binder.
        Type? type = WindowsSecurity.ComTypeFromProgId("Schedule.Service");
        // A null return, not an exception, signals that the ProgID is absent. Every caller checks
        // for it.
        if (type == null) return null;              // Task Scheduler isn't registered -> callers fall back
        object? obj = Activator.CreateInstance(type);
        // Connect with no arguments connects to the local scheduler as the current user. On
        // failure the object is released first and the error is rethrown, which Enable reports as
        // SchedulerUnavailable.
        try { ((dynamic)obj!).Connect(); }
        catch { Release(obj); throw; }
        return obj;
    }

    private static void Release(object? com)
    {
        // FinalReleaseComObject drops every reference this wrapper holds. Child objects are
        // released before their parents in each finally block, and release errors are ignored so
        // cleanup never throws.
        try { if (com != null) Marshal.FinalReleaseComObject(com); } catch { }
    }
}
