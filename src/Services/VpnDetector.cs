using System.Runtime.InteropServices;

namespace TelneVia.Services;

// Detects whether another VPN/tunnel product is active on the machine.
public static class VpnDetector
{
    /// <summary>
    /// Lowercase substrings tested against the lowercased "name description" text, so an adapter
    /// named "NordLynx Tunnel" matches "nordlynx".
    /// </summary>
    private static readonly string[] Brands =
    {
        "cyberghost", "nordvpn", "nordlynx", "expressvpn", "surfshark", "protonvpn",
        "proton vpn", "mullvad", "windscribe", "tunnelbear", "hotspot shield",
        "hide.me", "private internet access", "purevpn", "ivacy", "atlas vpn",
        "urban vpn", "1.1.1.1", "warp", "exitlag", "wtfast", "outfox", "gearup", "mudfish",
    };

    /// <summary>
    /// Consulted only for the adapter carrying the route, never in the brand pass.
    /// </summary>
    private static readonly string[] TunnelDrivers = { "wintun", "tap-windows", "openvpn", "wireguard tunnel", "tun miniport" };

    // Returns a friendly name if another VPN is active, otherwise null.
    public static string? DetectOtherVpn()
    {
        try
        {
            var ifaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

            // 1) Known brands.
            foreach (var n in ifaces)
            {
                if (n.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                var name = n.Name ?? ""; var desc = n.Description ?? "";
                // Adapters whose name or description contains "BRUTAL", in any case, are never
                // reported.
                if (IsOurs(name, desc)) continue;
                var hay = (name + " " + desc).ToLowerInvariant();
                // A brand adapter holding only a 169.254.x.x address is passed over.
                if (Brands.Any(b => hay.Contains(b)) && HasRealIpv4(n))
                    return Friendly(name, desc);
            }

            // 2) Unknown VPN: the interface that carries the default route is the most
            //    reliable signal, since a tunnel reroutes all traffic.
            if (GetBestInterface(BitConverter.ToUInt32(System.Net.IPAddress.Parse("1.1.1.1").GetAddressBytes(), 0),
                                 out uint ifIndex) == 0)
            {
                foreach (var n in ifaces)
                {
                    try
                    {
                        if (!n.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4)) continue;
                        // The route's interface is found by comparing IPv4 interface indexes.
                        if (n.GetIPProperties().GetIPv4Properties()?.Index != ifIndex) continue;
                        var name = n.Name ?? ""; var desc = n.Description ?? "";
                        var hay = (name + " " + desc).ToLowerInvariant();
                        if (!IsOurs(name, desc) && TunnelDrivers.Any(t => hay.Contains(t)))
                            return Friendly(name, desc);
                        // The loop stops at the first adapter with the route's index, tunnel or
                        // not. An exception on one adapter moves on to the next.
                        break; // default route is on a non-tunnel adapter → no other VPN
                    }
                    catch { }
                }
            }
        }
        catch { }
        // Reached when nothing matched, when GetBestInterface returned nonzero, or when any step
        // threw.
        return null;
    }

    private static bool IsOurs(string name, string desc) =>
        name.Contains("BRUTAL", StringComparison.OrdinalIgnoreCase) ||
        desc.Contains("BRUTAL", StringComparison.OrdinalIgnoreCase);

    private static bool HasRealIpv4(System.Net.NetworkInformation.NetworkInterface n)
    {
        try { return n.GetIPProperties().UnicastAddresses.Any(a =>
            a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
            !a.Address.ToString().StartsWith("169.254.")); } catch { return false; }
    }

    private static string Friendly(string name, string desc)
    {
        string hayName = name.ToLowerInvariant();
        // Example: name "Ethernet 3" and description "Wintun Userspace Tunnel" give no brand in
        // the name, so the description is returned.
        if (Brands.Any(b => hayName.Contains(b))) return name.Trim();
        if (!string.IsNullOrWhiteSpace(desc)) return desc.Trim();
        // Don't reduce the adapter name further.
        return name.Trim();
    }

    /// <summary>
    /// A result of 0 means success, and only then is bestIfIndex used.
    /// </summary>
    [DllImport("iphlpapi.dll", SetLastError = false)]
    private static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);
}
