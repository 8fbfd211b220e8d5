namespace TelneVia.Services;

// What Windows virtualisation is doing right now, read straight off the machine:
// Win32_DeviceGuard VirtualizationBasedSecurityStatus / SecurityServicesRunning, and
// Win32_ComputerSystem HypervisorPresent.
//
// Read, never assumed: where a query can't be read its values stay Unreadable.
internal static class VirtualizationRuntime
{
    /// <summary>
    /// Unreadable is the default value, so a fresh Reading or a zeroed field reads as unknown
    /// rather than as off.
    /// </summary>
    internal enum Running { Unreadable, No, Yes }

    // SecurityServicesRunning[] ∋ 2 is HVCI — “Memory integrity” on. Separate from VBS:
    // VBS can be on without it.
    private static readonly object Gate = new();
    /// <summary>
    /// Null until one read has all three values readable; it is only ever assigned inside the lock.
    /// </summary>
    private static Reading? _cached;

    internal readonly record struct Reading(Running Vbs, Running Hvci, Running Hypervisor);

    // Read once, then answer from the field. Never caches half of a reading: one
    // unreadable query re-asks next time rather than being frozen.
    internal static Reading Read()
    {
        // The check and the query run outside one lock, so two threads may both query; both then
        // store equivalent readings.
        lock (Gate) if (_cached is { } c) return c;
        var r = new Reading(Running.Unreadable, Running.Unreadable, Running.Unreadable);
        // Each query and each result inside its own using, so the COM proxies are released promptly.
        try
        {
            // The DeviceGuard class lives in its own namespace, not root\cimv2; if the query
            // throws, Vbs and Hvci stay Unreadable.
            using var search = new System.Management.ManagementObjectSearcher(
                @"root\Microsoft\Windows\DeviceGuard",
                "SELECT VirtualizationBasedSecurityStatus, SecurityServicesRunning FROM Win32_DeviceGuard");
            search.Options.Timeout = TimeSpan.FromSeconds(10);
            using var res = search.Get();
            if (res.Cast<System.Management.ManagementObject>().FirstOrDefault() is { } mo)
                using (mo)
                    r = r with { Vbs = VbsFrom(mo["VirtualizationBasedSecurityStatus"]),
                                 Hvci = HvciFrom(mo["SecurityServicesRunning"]) };
        }
        catch { }
        // This query runs even when the first failed, so the hypervisor state can still be known
        // on its own.
        try
        {
            using var search = new System.Management.ManagementObjectSearcher(
                "SELECT HypervisorPresent FROM Win32_ComputerSystem");
            search.Options.Timeout = TimeSpan.FromSeconds(10);
            using var res = search.Get();
            if (res.Cast<System.Management.ManagementObject>().FirstOrDefault() is { } mo)
                using (mo)
                    r = r with { Hypervisor = HypervisorFrom(mo["HypervisorPresent"]) };
        }
        catch { }
        // Caching only a complete reading means a transient WMI failure costs one more query on
        // the next call instead of a permanently unknown value.
        if (r.Vbs != Running.Unreadable && r.Hvci != Running.Unreadable
            && r.Hypervisor != Running.Unreadable)
            lock (Gate) _cached = r;
        return r;
    }

    /// <summary>
    /// Status 2 means running and 0 or 1 mean not running; any other number or a non-numeric value
    /// gives Unreadable. For example, 2 gives Yes, 1 gives No and 7 gives Unreadable.
    /// </summary>
    internal static Running VbsFrom(object? status)
        => ToLong(status) is { } v ? v switch { 2 => Running.Yes, >= 0 and <= 1 => Running.No, _ => Running.Unreadable }
                                   : Running.Unreadable;

    /// <summary>
    /// A missing or non-array value is Unreadable, but an empty array means no services are
    /// running, so it gives No.
    /// </summary>
    internal static Running HvciFrom(object? servicesRunning)
    {
        if (servicesRunning is not Array a) return Running.Unreadable;
        foreach (var x in a)
            if (ToLong(x) is 2) return Running.Yes;
        return Running.No;
    }

    internal static Running HypervisorFrom(object? present)
        => present is bool b ? (b ? Running.Yes : Running.No) : Running.Unreadable;

    /// <summary>
    /// A value that cannot be converted gives null instead of throwing, which callers treat as
    /// unreadable.
    /// </summary>
    private static long? ToLong(object? v)
    {
        try { return v is null ? null : Convert.ToInt64(v); }
        catch { return null; }
    }
}
