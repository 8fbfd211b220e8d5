using System;
using System.Management;

namespace TelneVia.Services;

/// <summary>Creates a Windows System Restore point around optimization sessions
/// (the equivalent of the WMI SystemRestore.CreateRestorePoint call). Best-effort —
/// needs elevation and System Restore enabled on the volume; failure is non-fatal.</summary>
public static class SystemRestoreHelper
{
    private static readonly object _gate = new();
    private static readonly object _stateGate = new();
    private static bool _createdThisSession;
    private static DateTime? _lastAttemptLocal;
    private static bool? _lastAttemptSucceeded;

    /// <summary>Recorded state of the most recent attempt, or null if no attempt has happened
    /// this session. Read-only; set by <see cref="Create"/>.</summary>
    public static DateTime? LastAttemptLocal { get { lock (_stateGate) return _lastAttemptLocal; } }
    public static bool? LastAttemptSucceeded { get { lock (_stateGate) return _lastAttemptSucceeded; } }

    /// <summary>Create a restore point, at most once per app session (repeated creation
    /// floods Windows and the 24-hour rate-limit blocks it anyway). Returns true on success.</summary>
    public static bool TryCreateOncePerSession(string description)
    {
        // The check and the create happen under one lock, so concurrent callers cannot create two
        // restore points in a session.
        lock (_gate)
        {
            if (_createdThisSession) return true;
            bool ok = Create(description);
            // Only success sets the flag; a failed attempt leaves later calls free to retry.
            if (ok) _createdThisSession = true;
            return ok;
        }
    }

    /// <summary>Create a restore point now. Returns true when the call reports result code 0.
    /// Records the outcome — see <see cref="LastAttemptSucceeded"/>.</summary>
    public static bool Create(string description)
    {
        bool ok = CreateCore(description);
        // The time and the result are written under a separate lock, so a reader never sees the
        // time of one attempt paired with the result of another.
        lock (_stateGate)
        {
            _lastAttemptLocal = DateTime.Now;
            _lastAttemptSucceeded = ok;
        }
        return ok;
    }

    private static bool CreateCore(string description)
    {
        try
        {
            using var cls = new ManagementClass(@"\\localhost\root\default", "SystemRestore", new ObjectGetOptions());
            using var p = cls.GetMethodParameters("CreateRestorePoint");
            // Descriptions longer than 255 characters are cut to the first 255.
            p["Description"] = description.Length > 255 ? description[..255] : description;
            p["RestorePointType"] = 0;      // APPLICATION_INSTALL — benign, non-invasive
            p["EventType"] = 100;           // BEGIN_SYSTEM_CHANGE
            using var r = cls.InvokeMethod("CreateRestorePoint", p, null);
            int ret = Convert.ToInt32(r["ReturnValue"]);
            return ret == 0;
        }
        catch { return false; }
    }
}
