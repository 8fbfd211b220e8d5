using System.IO;
using Microsoft.Win32;

namespace TelneVia.Services;

/// <summary>
/// The Privacy Center's "Encrypted" DNS: Windows' own DNS-over-HTTPS. The chosen resolver's two
/// addresses are registered with its DoH template (auto-upgrade, plain DNS only as fallback) and
/// set on the active adapters, after their earlier DNS is recorded; Revert puts that back and
/// drops the registrations this service added.
/// </summary>
public sealed class DohService
{
    /// <summary>A public resolver with native DoH support: its two IPv4 addresses and its template.</summary>
    public sealed class DohResolver
    {
        public string Name { get; init; } = "";
        public string Primary { get; init; } = "";
        public string Secondary { get; init; } = "";
        public string Template { get; init; } = "";
    }

    /// <summary>In the order of the Privacy Center's provider radios (Tag 0, 1, 2).</summary>
    public static DohResolver[] Resolvers { get; } =
    {
        new() { Name = "Cloudflare", Primary = "1.1.1.1", Secondary = "1.0.0.1", Template = "https://cloudflare-dns.com/dns-query" },
        new() { Name = "Google", Primary = "8.8.8.8", Secondary = "8.8.4.4", Template = "https://dns.google/dns-query" },
        new() { Name = "Quad9", Primary = "9.9.9.9", Secondary = "149.112.112.112", Template = "https://dns.quad9.net/dns-query" },
    };

    private static readonly object Gate = new();

    public event Action<string>? OnLog;

    /// <summary>A throwing log listener must not break the change that is logging.</summary>
    private void Log(string m) { try { OnLog?.Invoke(m); } catch { } }

    private static string StatePath => Path.Combine(AdapterDns.StateDir, "doh.json");

    /// <summary>When the adapters' DNS was recorded, before the first change.</summary>
    public DateTime? SnapshotTimeUtc
    {
        get { try { return DnsChangeState.Load(StatePath)?.SnapshotUtc; } catch { return null; } }
    }

    /// <summary>True while our encrypted DNS is live (its "before" is on record).</summary>
    public bool IsApplied()
    {
        try { return File.Exists(StatePath); } catch { return false; }
    }

    /// <summary>
    /// Windows 11 (build 22000) has DoH built in; a Windows 10 build that ships the DoH server
    /// list (Dnscache\Parameters\DohWellKnownServers) has it too.
    /// </summary>
    public bool IsSupported()
    {
        if (!OperatingSystem.IsWindows()) return false;
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000)) return true;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DohWellKnownServers");
            return key != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// The netsh arguments that register the resolver's two addresses with its template:
    /// "add" for a new entry, "set" for one Windows already lists.
    /// </summary>
    internal static string[] EncryptionArgs(DohResolver r, bool add) =>
        new[] { r.Primary, r.Secondary }
            .Select(ip => $"dns {(add ? "add" : "set")} encryption server={ip} dohtemplate={r.Template} autoupgrade=yes udpfallback=yes")
            .ToArray();

    /// <summary>
    /// Switches the active adapters to the resolver over DoH. The earlier DNS is recorded once,
    /// so switching providers keeps the first "before" for Off. A failure on a fresh apply puts
    /// everything back.
    /// </summary>
    public Task<bool> ApplyAsync(DohResolver resolver) => Task.Run(() =>
    {
        lock (Gate)
        {
            if (!IsSupported())
            {
                Log("Encrypted DNS needs Windows 11 or 10 22H2 — nothing changed.");
                return false;
            }
            if (AdapterDns.IsDomainJoined())
            {
                Log("This PC is domain-joined — its DNS is managed by an organization, so it was left alone.");
                return false;
            }
            var adapters = AdapterDns.Active();
            if (adapters.Count == 0)
            {
                Log("No active network adapter with a gateway — nothing changed.");
                return false;
            }

            var state = DnsChangeState.Load(StatePath);
            bool fresh = state == null;
            state ??= new DnsChangeState { SnapshotUtc = DateTime.UtcNow };
            // The "before" is written ahead of any change: taken afterwards it would record ours.
            // An adapter first seen on a switch gets its own.
            foreach (var nic in adapters)
                if (!state.Adapters.Any(p => string.Equals(p.Guid, nic.Id, StringComparison.OrdinalIgnoreCase)))
                    state.Adapters.Add(AdapterDns.Capture(nic));
            if (!state.Save(StatePath))
            {
                Log("Couldn't record the current DNS, so nothing was changed.");
                return false;
            }

            bool ok = true;
            var add = EncryptionArgs(resolver, add: true);
            var set = EncryptionArgs(resolver, add: false);
            var ips = new[] { resolver.Primary, resolver.Secondary };
            for (int i = 0; i < ips.Length && ok; i++)
            {
                // Windows 11 already lists the big resolvers, where "add" refuses and "set" updates.
                if (AdapterDns.Run("netsh.exe", add[i]) == 0)
                {
                    if (!state.Registered.Contains(ips[i])) state.Registered.Add(ips[i]);
                }
                else ok = AdapterDns.Run("netsh.exe", set[i]) == 0;
                if (!ok) Log($"  Windows refused the DoH template for {ips[i]}");
            }
            state.Save(StatePath);

            foreach (var nic in adapters)
            {
                if (!ok) break;
                var name = AdapterDns.SafeName(nic.Name);
                ok = AdapterDns.SetStatic(name, ips);
                Log(ok ? $"  {name}: DNS set to {resolver.Name} over HTTPS ({resolver.Primary}, {resolver.Secondary})"
                       : $"  {name}: Windows refused the DNS change");
            }
            AdapterDns.FlushCache();

            if (ok) { Log($"Encrypted DNS is on through {resolver.Name}."); return true; }
            // A fresh apply that failed part-way is undone; a switch keeps the earlier "before".
            if (fresh) RevertLocked();
            return false;
        }
    });

    /// <summary>
    /// Puts the adapters' recorded DNS back and drops the DoH registrations we added. The record
    /// is kept when any step fails, so a later revert can retry.
    /// </summary>
    public Task<bool> RevertAsync() => Task.Run(() => { lock (Gate) return RevertLocked(); });

    private bool RevertLocked()
    {
        var state = DnsChangeState.Load(StatePath);
        if (state == null) return true;
        bool ok = true;
        foreach (var prior in state.Adapters)
            ok &= AdapterDns.Restore(prior, Log);
        // Only entries we added go; the ones Windows ships were only updated and stay listed.
        foreach (var ip in state.Registered.ToList())
            if (AdapterDns.Run("netsh.exe", $"dns delete encryption server={ip}") == 0) state.Registered.Remove(ip);
            else ok = false;
        AdapterDns.FlushCache();
        if (ok)
        {
            try { File.Delete(StatePath); } catch { ok = false; }
            Log(ok ? "Encrypted DNS is off; the earlier DNS is back." : "Couldn't clear the encrypted DNS record.");
        }
        else
        {
            state.Save(StatePath);
            Log("Encrypted DNS was not fully undone — the record is kept to retry.");
        }
        return ok;
    }
}
