using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace TelneVia.Services;

/// <summary>One adapter's IPv4 DNS servers as they were before a change; empty means automatic (DHCP).</summary>
internal sealed class AdapterDnsPrior
{
    [JsonPropertyName("guid")] public string Guid { get; set; } = "";
    [JsonPropertyName("adapter")] public string Adapter { get; set; } = "";
    [JsonPropertyName("dns")] public List<string> Dns { get; set; } = new();
}

/// <summary>
/// What a DNS engine (hosts block or encrypted DNS) changed: when, each adapter's servers from
/// before, and the DoH registrations it added. The file exists exactly while the change is live.
/// </summary>
internal sealed class DnsChangeState
{
    [JsonPropertyName("snapshot_utc")] public DateTime SnapshotUtc { get; set; }
    [JsonPropertyName("adapters")] public List<AdapterDnsPrior> Adapters { get; set; } = new();
    [JsonPropertyName("registered")] public List<string> Registered { get; set; } = new();

    public static DnsChangeState? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var json = File.ReadAllText(path);
            SecurityHelper.ValidateJsonSize(json);
            return JsonSerializer.Deserialize<DnsChangeState>(json, SecurityHelper.SafeJsonOptions);
        }
        catch { return null; }
    }

    public bool Save(string path)
    {
        try
        {
            WindowsSecurity.EnsureAdminOnlyDirectory(Path.GetDirectoryName(path)!);
            // Written aside and moved over, so a crash mid-write never loses the "before".
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this));
            File.Move(tmp, path, true);
            return true;
        }
        catch { return false; }
    }
}

/// <summary>
/// The adapter side of the DNS engines: which adapters carry traffic, what DNS they had, and the
/// netsh calls that set and restore it.
/// </summary>
internal static class AdapterDns
{
    /// <summary>Where both engines keep their state: the admin-only data root, as the uninstall
    /// reverts them from there before deleting it.</summary>
    internal static string StateDir => Path.Combine(WindowsSecurity.ProtectedDataRoot, "Dns");

    /// <summary>The adapters that are up and have an IPv4 default gateway, as the Privacy Center reads them.</summary>
    internal static List<NetworkInterface> Active()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                         && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                         && n.GetIPProperties().GatewayAddresses.Any(g =>
                                g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                .ToList();
        }
        catch { return new List<NetworkInterface>(); }
    }

    /// <summary>The adapter's static IPv4 DNS servers from the registry; none when it uses DHCP.</summary>
    internal static AdapterDnsPrior Capture(NetworkInterface nic)
    {
        string raw = "";
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + nic.Id);
            raw = key?.GetValue("NameServer") as string ?? "";
        }
        catch { }
        return new AdapterDnsPrior
        {
            Guid = nic.Id,
            Adapter = SafeName(nic.Name),
            // Only plain addresses are kept, as for the Route page's DNS snapshot: they go back
            // into a netsh command line.
            Dns = DnsSafety.SanitizeDnsServers(raw.Replace(' ', ',')).servers,
        };
    }

    /// <summary>Sets the adapter's IPv4 DNS to <paramref name="servers"/> in order.</summary>
    internal static bool SetStatic(string adapter, IReadOnlyList<string> servers)
    {
        if (string.IsNullOrWhiteSpace(adapter) || servers.Count == 0) return false;
        // A failed step stops the rest, so no server lands in the wrong position.
        bool ok = Netsh($"interface ip set dns name=\"{adapter}\" static {servers[0]}");
        for (int i = 1; i < servers.Count && ok; i++)
            ok = Netsh($"interface ip add dns name=\"{adapter}\" {servers[i]} index={i + 1}");
        return ok;
    }

    /// <summary>Puts an adapter's DNS back as captured: its static servers, or automatic.</summary>
    internal static bool Restore(AdapterDnsPrior prior, Action<string> log)
    {
        // Looked up by GUID first, since the adapter may have been renamed since the capture.
        string name = CurrentName(prior.Guid) ?? prior.Adapter;
        if (string.IsNullOrWhiteSpace(name)) { log("  " + prior.Adapter + ": adapter not found — nothing changed on it"); return false; }
        bool ok = prior.Dns.Count == 0
            ? Run("netsh.exe", $"interface ip set dns name=\"{name}\" source=dhcp") == 0
            : SetStatic(name, prior.Dns);
        log(ok ? "  " + name + ": DNS back to " + (prior.Dns.Count == 0 ? "automatic (DHCP)" : string.Join(", ", prior.Dns))
               : "  " + name + ": could not put the earlier DNS back");
        return ok;
    }

    /// <summary>A domain-joined PC takes its DNS from its organisation; changing it breaks sign-in.</summary>
    internal static bool IsDomainJoined()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT PartOfDomain FROM Win32_ComputerSystem");
            foreach (ManagementObject o in searcher.Get())
                using (o) if (o["PartOfDomain"] is bool joined && joined) return true;
        }
        catch { }
        return false;
    }

    internal static void FlushCache() => Run("ipconfig.exe", "/flushdns", 5000);

    /// <summary>The adapter name reduced to what is safe inside a quoted netsh argument.</summary>
    internal static string SafeName(string? name) =>
        new string((name ?? "").Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' ||
                                           c == '(' || c == ')' || c == '.' || c == '#').ToArray()).Trim();

    private static string? CurrentName(string guid)
    {
        try
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => string.Equals(n.Id, guid, StringComparison.OrdinalIgnoreCase));
            var name = SafeName(nic?.Name);
            return name.Length == 0 ? null : name;
        }
        catch { return null; }
    }

    private static bool Netsh(string args)
    {
        // The first try skips netsh's reachability check, which fails for a server that is only
        // unreachable right now; the second keeps it.
        if (Run("netsh.exe", args + " validate=no") == 0) return true;
        return Run("netsh.exe", args) == 0;
    }

    /// <summary>Runs a system tool; its exit code, or -1 when it could not start or timed out.</summary>
    internal static int Run(string exe, string args, int timeoutMs = 12000)
    {
        try
        {
            var psi = new ProcessStartInfo(WindowsSecurity.SystemExecutable(exe), args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var proc = Process.Start(psi);
            if (proc == null) return -1;
            // Both pipes are drained so a chatty child never blocks on a full buffer.
            var stdout = proc.StandardOutput.ReadToEndAsync();
            var stderr = proc.StandardError.ReadToEndAsync();
            if (!proc.WaitForExit(timeoutMs))
            {
                try { proc.Kill(true); } catch { }
                return -1;
            }
            try { Task.WaitAll(new Task[] { stdout, stderr }, 2000); } catch { }
            return proc.ExitCode;
        }
        catch { return -1; }
    }
}
