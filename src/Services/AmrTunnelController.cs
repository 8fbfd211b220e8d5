using System.IO;
using System.ServiceProcess;
using System.Text;

namespace TelneVia.Services;

/// <summary>One relay on the Doublecast path: its WireGuard key, its endpoint and the multipath
/// destination that tells its copies apart.</summary>
public sealed class AmrPeer
{
    public string PublicKey { get; init; } = "";
    public string Endpoint { get; init; } = "";
    public string MpxDst { get; init; } = "";
}

/// <summary>What the Doublecast tunnel is built from: our key and tunnel address, the flow the
/// exit relay bound, the game server's range, and the exit and carrier relays.</summary>
public sealed class AmrTunnelConfig
{
    public string ClientPrivateKey { get; init; } = "";
    public string ClientTunnelIp { get; init; } = "";
    public ushort FlowId { get; init; }
    public string GameServerCidr { get; init; } = "";
    public AmrPeer Exit { get; init; } = new();
    public IReadOnlyList<AmrPeer> Carriers { get; init; } = Array.Empty<AmrPeer>();
}

/// <summary>The Doublecast tunnel's counters: packets the exit rebuilt from a carrier copy, bytes
/// the carriers sent, and packets sent up against the copies made of them.</summary>
public sealed class AmrStats
{
    public long Recovered { get; set; }
    public long CarrierTxBytes { get; set; }
    public long UpPackets { get; set; }
    public long UpCopies { get; set; }
}

/// <summary>
/// The Doublecast data path: amr-wg.exe, a separate fork of WireGuard for Windows that sends the
/// game server's traffic over the exit relay and its carriers at once. It is driven the way
/// wireguard.exe is: <c>/installtunnelservice &lt;conf&gt;</c> and <c>/uninstalltunnelservice
/// &lt;name&gt;</c>, plus <c>/dumpstats &lt;name&gt;</c> for its counters as key=value lines. The
/// fork is used only when it sits beside the app where only administrators can change it;
/// otherwise <see cref="ForkAvailable"/> is false and Smart Route keeps the single-path tunnel.
/// </summary>
public sealed class AmrTunnelController
{
    // Carries the app's name so VpnDetector never takes this adapter for another VPN.
    private const string TunnelName = "BRUTAL-AMR";
    private const string ServiceName = "WireGuardTunnel$" + TunnelName;

    /// <summary>True when amr-wg.exe is installed beside the app where only administrators can change it.</summary>
    public bool ForkAvailable => ForkExe() != null;

    /// <summary>True while the Doublecast tunnel service is running.</summary>
    public bool IsEngaged => WireGuardController.ServiceState(ServiceName) == ServiceControllerStatus.Running;

    /// <summary>Writes the Doublecast config to the admin-only data folder and installs it as the
    /// fork's tunnel service; true once the service runs.</summary>
    public async Task<bool> EngageAsync(AmrTunnelConfig cfg)
    {
        var exe = ForkExe();
        var conf = exe is null ? null : TunnelConfig(cfg);
        if (exe is null || conf is null) return false;
        try
        {
            if (WireGuardController.ServiceState(ServiceName) is not null) await DisengageAsync();
            string path = Path.Combine(WireGuardController.TunnelFolder(), TunnelName + ".conf");
            await File.WriteAllTextAsync(path, conf);
            var (code, _, _) = await WireGuardController.RunAsync(exe, new[] { "/installtunnelservice", path }, null, 30000);
            if (code == 0 && await Task.Run(() => WireGuardController.WaitForRunning(ServiceName, 10000))) return true;
        }
        catch { }
        // Smart Route disengages only a Doublecast that came up, so one that failed takes its
        // service and its config (which holds the private key) down here.
        await DisengageAsync();
        return false;
    }

    /// <summary>Removes the Doublecast tunnel service and its config file.</summary>
    public async Task DisengageAsync()
    {
        try
        {
            if (WireGuardController.ServiceState(ServiceName) is not null && ForkExe() is { } exe)
                await WireGuardController.RunAsync(exe, new[] { "/uninstalltunnelservice", TunnelName }, null, 30000);
        }
        catch { }
        WireGuardController.DeleteConfig(TunnelName);
    }

    /// <summary>The tunnel's counters; null when the fork can't report them.</summary>
    public async Task<AmrStats?> QueryStatsAsync()
    {
        var exe = ForkExe();
        if (exe is null) return null;
        var (code, so, _) = await WireGuardController.RunAsync(exe, new[] { "/dumpstats", TunnelName }, null, 5000);
        if (code != 0) return null;
        var stats = new AmrStats();
        foreach (var line in so.Split('\n'))
        {
            var kv = line.Split('=', 2);
            if (kv.Length != 2 || !long.TryParse(kv[1].Trim(), out long n)) continue;
            switch (kv[0].Trim())
            {
                case "recovered": stats.Recovered = n; break;
                case "carrier_tx_bytes": stats.CarrierTxBytes = n; break;
                case "up_packets": stats.UpPackets = n; break;
                case "up_copies": stats.UpCopies = n; break;
            }
        }
        return stats;
    }

    /// <summary>Synchronous removal of the Doublecast tunnel service at startup, exit and
    /// disposal; never throws.</summary>
    public static void EmergencyTeardown()
    {
        try
        {
            if (WireGuardController.ServiceState(ServiceName) is not null)
            {
                if (ForkExe() is { } exe)
                    WireGuardController.RunQuiet(exe, new[] { "/uninstalltunnelservice", TunnelName }, 15000);
                else
                {
                    using var sc = new ServiceController(ServiceName);
                    if (sc.Status != ServiceControllerStatus.Stopped) sc.Stop();
                }
            }
        }
        catch { }
        WireGuardController.DeleteConfig(TunnelName);
    }

    /// <summary>
    /// The fork's config: WireGuard's [Interface] with the flow id, the exit as the [Peer] that
    /// owns the game server's range, and one [Carrier] per carrier relay. Null when a value is
    /// blank or holds a line break.
    /// </summary>
    internal static string? TunnelConfig(AmrTunnelConfig cfg)
    {
        var peers = cfg.Carriers.Prepend(cfg.Exit).ToList();
        if (!WireGuardController.AllSingleLine(cfg.ClientPrivateKey, cfg.ClientTunnelIp, cfg.GameServerCidr)
            || peers.Any(p => !WireGuardController.AllSingleLine(p.PublicKey, p.Endpoint, p.MpxDst)))
            return null;
        var sb = new StringBuilder()
            .Append("[Interface]\n")
            .Append("PrivateKey = ").Append(cfg.ClientPrivateKey.Trim()).Append('\n')
            .Append("Address = ").Append(cfg.ClientTunnelIp.Trim()).Append('\n')
            .Append("FlowId = ").Append(cfg.FlowId).Append('\n');
        foreach (var p in peers)
        {
            sb.Append('\n').Append(p == cfg.Exit ? "[Peer]\n" : "[Carrier]\n")
              .Append("PublicKey = ").Append(p.PublicKey.Trim()).Append('\n')
              .Append("Endpoint = ").Append(p.Endpoint.Trim()).Append('\n')
              .Append("MpxDst = ").Append(p.MpxDst.Trim()).Append('\n');
            if (p == cfg.Exit)
                sb.Append("AllowedIPs = ").Append(cfg.GameServerCidr.Trim()).Append('\n')
                  .Append("PersistentKeepalive = 25\n");
        }
        return sb.ToString();
    }

    private static string? ForkExe()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "amr-wg.exe");
        return WindowsSecurity.IsProtectedInstalledExecutable(path) ? path : null;
    }
}
