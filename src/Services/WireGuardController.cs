using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;

namespace TelneVia.Services;

/// <summary>
/// Smart Route's single-path tunnel, run through the user's own WireGuard for Windows install:
/// wireguard.exe installs and removes the tunnel service, wg.exe makes keys, reads the counters and
/// moves the relay endpoint. Both are used only where <see cref="WindowsSecurity"/> finds them
/// installed beyond a standard user's reach, since they run with this app's admin rights.
/// </summary>
public sealed class WireGuardController
{
    // The adapter takes the tunnel's name; VpnDetector knows the app's own adapters by this name.
    private const string TunnelName = "BRUTAL";
    private const string ServicePrefix = "WireGuardTunnel$";
    private const string ServiceName = ServicePrefix + TunnelName;

    // Installers run for minutes on a slow link, so only the absolute cap below bounds them.
    private static readonly HttpClient _downloadHttp = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>The official WireGuard for Windows MSI for this machine's architecture, for the
    /// manual download link. The in-app install takes only the relay list's URL and hash.</summary>
    public static string InstallUrl => "https://download.wireguard.com/windows-client/wireguard-" +
        RuntimeInformation.OSArchitecture switch
        {
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            _ => "amd64",
        } + "-0.5.3.msi";

    /// <summary>True when wireguard.exe and wg.exe are installed under Program Files where only
    /// administrators can change them.</summary>
    public bool IsWireGuardInstalled => VettedTool("wireguard.exe") != null && VettedTool("wg.exe") != null;

    /// <summary>True while our tunnel service is running.</summary>
    public bool IsEngaged() => ServiceState(ServiceName) == ServiceControllerStatus.Running;

    /// <summary>
    /// Downloads the relay list's WireGuard MSI into the admin-only data folder, checks it against
    /// the list's SHA-256 and its WireGuard LLC signature and installs it silently. False, with the
    /// reason through <paramref name="progress"/>, when either value is missing, the file doesn't
    /// match or isn't signed by WireGuard LLC, or the install fails.
    /// </summary>
    public async Task<bool> InstallWireGuardAsync(string? msiUrl, string? msiSha, Action<string>? progress)
    {
        if (IsWireGuardInstalled) return true;
        // Without the server's pair there is nothing this build may download and trust.
        if (string.IsNullOrWhiteSpace(msiUrl) || string.IsNullOrWhiteSpace(msiSha))
        {
            progress?.Invoke("The WireGuard installer isn't on offer right now.");
            return false;
        }
        string msi = "";
        try
        {
            // The folder is admin-only, so the checked file can't be swapped before msiexec opens it.
            msi = Path.Combine(TunnelFolder(), "wireguard.msi");
            progress?.Invoke("Downloading WireGuard…");
            using (var resp = await _downloadHttp.GetAsync(msiUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                await using var body = await resp.Content.ReadAsStreamAsync();
                await using var file = new FileStream(msi, FileMode.Create, FileAccess.Write, FileShare.None);
                await body.CopyToAsync(file);
            }
            progress?.Invoke("Checking the download…");
            if (!SecurityHelper.VerifyFileHash(msi, msiSha))
            {
                progress?.Invoke("The download didn't match its checksum, so nothing was installed.");
                return false;
            }
            if (!SecurityHelper.VerifyAuthenticode(msi, "WireGuard LLC", ""))
            {
                progress?.Invoke("The download isn't signed by WireGuard LLC, so nothing was installed.");
                return false;
            }
            progress?.Invoke("Installing WireGuard…");
            var (code, _, _) = await RunAsync(WindowsSecurity.SystemExecutable("msiexec.exe"),
                new[] { "/i", msi, "/qn", "/norestart", "DO_NOT_LAUNCH=1" }, null, 600000);
            // 3010 is success with a restart pending; the tunnel works before it.
            if (code != 0 && code != 3010)
            {
                progress?.Invoke($"The WireGuard installer stopped with code {code}.");
                return false;
            }
            return IsWireGuardInstalled;
        }
        catch (Exception ex)
        {
            progress?.Invoke("WireGuard couldn't be installed: " + SecurityHelper.SanitizeError(ex));
            return false;
        }
        finally
        {
            try { if (msi != "") File.Delete(msi); } catch { }
        }
    }

    /// <summary>A fresh keypair from <c>wg genkey</c> and <c>wg pubkey</c>; null when wg can't make one.</summary>
    public async Task<(string privateKey, string publicKey)?> GenerateKeypairAsync()
    {
        var wg = VettedTool("wg.exe");
        if (wg is null) return null;
        var (code, priv, _) = await RunAsync(wg, new[] { "genkey" });
        priv = priv.Trim();
        if (code != 0 || priv == "") return null;
        var pub = await DerivePublicKeyAsync(priv);
        return pub is null ? null : (priv, pub);
    }

    /// <summary>The public half of <paramref name="privateKey"/> from <c>wg pubkey</c>; null on failure.</summary>
    public async Task<string?> DerivePublicKeyAsync(string privateKey)
    {
        var wg = VettedTool("wg.exe");
        if (wg is null || string.IsNullOrWhiteSpace(privateKey)) return null;
        var (code, pub, _) = await RunAsync(wg, new[] { "pubkey" }, privateKey.Trim() + "\n");
        pub = pub.Trim();
        return code == 0 && pub != "" ? pub : null;
    }

    /// <summary>
    /// Writes the tunnel config to the admin-only data folder and installs it as our tunnel
    /// service; true once the service runs. <paramref name="allowedIps"/> are the game server
    /// ranges, so only the game's traffic takes the tunnel.
    /// </summary>
    public async Task<bool> EngageAsync(string privateKey, string relayPublicKey, string clientTunnelIp,
        string endpoint, string allowedIps, Action<string> log)
    {
        var exe = VettedTool("wireguard.exe");
        if (exe is null) { log("WireGuard isn't installed, so the tunnel can't start."); return false; }
        var conf = TunnelConfig(privateKey, relayPublicKey, clientTunnelIp, endpoint, allowedIps);
        if (conf is null) { log("The relay's answer can't make a tunnel."); return false; }
        try
        {
            // A service left from an earlier engage would make the install refuse.
            if (ServiceState(ServiceName) is not null) await DisengageAsync();
            string path = Path.Combine(TunnelFolder(), TunnelName + ".conf");
            await File.WriteAllTextAsync(path, conf);
            var (code, so, se) = await RunAsync(exe, new[] { "/installtunnelservice", path }, null, 30000);
            if (code != 0)
            {
                log("WireGuard couldn't start the tunnel: " + FirstLine(se + "\n" + so));
                return false;
            }
            if (await Task.Run(() => WaitForRunning(ServiceName, 10000))) return true;
            log("The tunnel service didn't start.");
            return false;
        }
        catch (Exception ex)
        {
            log("WireGuard couldn't start the tunnel: " + SecurityHelper.SanitizeError(ex));
            return false;
        }
    }

    /// <summary>Removes our tunnel service and its config file (which holds the private key).</summary>
    public async Task DisengageAsync()
    {
        try
        {
            if (ServiceState(ServiceName) is not null && VettedTool("wireguard.exe") is { } exe)
                await RunAsync(exe, new[] { "/uninstalltunnelservice", TunnelName }, null, 30000);
        }
        catch { }
        DeleteConfig(TunnelName);
    }

    /// <summary>The peer's latest handshake (Unix seconds, 0 = none yet) and bytes received and
    /// sent, from <c>wg show BRUTAL dump</c>; null when the tunnel can't be read.</summary>
    public async Task<(long handshakeUnix, long rx, long tx)?> QueryStatsAsync()
    {
        var wg = VettedTool("wg.exe");
        if (wg is null) return null;
        var (code, so, _) = await RunAsync(wg, new[] { "show", TunnelName, "dump" }, null, 5000);
        return code == 0 ? ParseDump(so) : null;
    }

    /// <summary>Points the relay's peer at another entry endpoint without taking the tunnel down.</summary>
    public async Task<bool> RepointEndpointAsync(string relayPublicKey, string endpoint)
    {
        var wg = VettedTool("wg.exe");
        if (wg is null || string.IsNullOrWhiteSpace(relayPublicKey) || string.IsNullOrWhiteSpace(endpoint)) return false;
        var (code, _, _) = await RunAsync(wg, new[] { "set", TunnelName, "peer", relayPublicKey, "endpoint", endpoint });
        return code == 0;
    }

    /// <summary>
    /// Synchronous last-ditch removal of our tunnel service for app exit and uninstall: never
    /// throws, needs no instance, and stops the service even when wireguard.exe can't be vetted.
    /// </summary>
    public static void EmergencyTeardown()
    {
        try
        {
            if (ServiceState(ServiceName) is not null)
            {
                if (VettedTool("wireguard.exe") is { } exe)
                    RunQuiet(exe, new[] { "/uninstalltunnelservice", TunnelName }, 15000);
                else
                {
                    using var sc = new ServiceController(ServiceName);
                    if (sc.Status != ServiceControllerStatus.Stopped) sc.Stop();
                }
            }
        }
        catch { }
        DeleteConfig(TunnelName);
    }

    /// <summary>
    /// The tunnel config WireGuard reads. Null when a value is blank or holds a line break, which
    /// could otherwise add lines of its own to the file.
    /// </summary>
    internal static string? TunnelConfig(string privateKey, string relayPublicKey, string clientTunnelIp,
        string endpoint, string allowedIps)
    {
        if (!AllSingleLine(privateKey, relayPublicKey, clientTunnelIp, endpoint, allowedIps)) return null;
        return new StringBuilder()
            .Append("[Interface]\n")
            .Append("PrivateKey = ").Append(privateKey.Trim()).Append('\n')
            .Append("Address = ").Append(clientTunnelIp.Trim()).Append("\n\n")
            .Append("[Peer]\n")
            .Append("PublicKey = ").Append(relayPublicKey.Trim()).Append('\n')
            .Append("Endpoint = ").Append(endpoint.Trim()).Append('\n')
            .Append("AllowedIPs = ").Append(allowedIps.Trim()).Append('\n')
            // Keeps the relay's NAT mapping open between game packets.
            .Append("PersistentKeepalive = 25\n")
            .ToString();
    }

    /// <summary>
    /// Reads <c>wg show &lt;name&gt; dump</c>: the first line is the interface, each later line a
    /// peer with eight tab-separated fields, of which the fifth to seventh are the latest
    /// handshake, bytes received and bytes sent. The first peer is ours; null when there is none.
    /// </summary>
    internal static (long handshakeUnix, long rx, long tx)? ParseDump(string dump)
    {
        foreach (var line in (dump ?? "").Split('\n').Skip(1))
        {
            var f = line.TrimEnd('\r').Split('\t');
            if (f.Length >= 8 && long.TryParse(f[4], out long hs) && long.TryParse(f[5], out long rx)
                && long.TryParse(f[6], out long tx))
                return (hs, rx, tx);
        }
        return null;
    }

    internal static bool AllSingleLine(params string?[] values)
        => values.All(v => !string.IsNullOrWhiteSpace(v) && v.IndexOfAny(new[] { '\r', '\n' }) < 0);

    private static string? VettedTool(string file)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", file);
        return WindowsSecurity.IsProtectedInstalledExecutable(path) ? path : null;
    }

    /// <summary>The admin-only folder the tunnel configs and the downloaded installer live in.</summary>
    internal static string TunnelFolder()
        => WindowsSecurity.EnsureAdminOnlyDirectory(Path.Combine(WindowsSecurity.ProtectedDataRoot, "tunnel"));

    internal static void DeleteConfig(string tunnelName)
    {
        try { File.Delete(Path.Combine(WindowsSecurity.ProtectedDataRoot, "tunnel", tunnelName + ".conf")); } catch { }
    }

    /// <summary>The service's state; null when there is no such service.</summary>
    internal static ServiceControllerStatus? ServiceState(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            return sc.Status;
        }
        catch { return null; }
    }

    internal static bool WaitForRunning(string serviceName, int timeoutMs)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(timeoutMs));
            return true;
        }
        catch { return false; }
    }

    /// <summary>Runs a tool hidden and returns its exit code (-1 when it didn't finish) and output.</summary>
    internal static async Task<(int code, string stdout, string stderr)> RunAsync(string exe,
        IEnumerable<string> args, string? stdin = null, int timeoutMs = 15000)
    {
        try
        {
            var psi = new ProcessStartInfo(exe)
            {
                CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true,
                RedirectStandardError = true, RedirectStandardInput = stdin != null,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            if (stdin != null)
            {
                await p.StandardInput.WriteAsync(stdin);
                p.StandardInput.Close();
            }
            // Both pipes drain while waiting, so a chatty tool can't fill one and stall.
            var so = p.StandardOutput.ReadToEndAsync();
            var se = p.StandardError.ReadToEndAsync();
            if (!await Task.Run(() => p.WaitForExit(timeoutMs))) { try { p.Kill(true); } catch { } return (-1, "", ""); }
            return (p.ExitCode, await so, await se);
        }
        catch (Exception ex) { return (-1, "", ex.Message); }
    }

    // No pipes and no awaits, so it can run on the UI thread while the app closes.
    internal static void RunQuiet(string exe, IEnumerable<string> args, int timeoutMs)
    {
        try
        {
            var psi = new ProcessStartInfo(exe) { CreateNoWindow = true, UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch { } }
        }
        catch { }
    }

    private static string FirstLine(string text)
        => text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l != "") ?? "no reason given";
}
