using System.Net;
using System.Net.Sockets;

namespace TelneVia.Services;

/// <summary>
/// The DNS server lists the route analyzer snapshots and later restores: each entry ends up on a
/// netsh command line and in a hand-written JSON file, so only plain IP addresses may pass.
/// </summary>
internal static class DnsSafety
{
    /// <summary>
    /// Splits a comma-separated DNS list and keeps the entries that are plain addresses: IPv4 as
    /// four dotted numbers, or IPv6. Tampered is true when any entry is something else; a blank
    /// list is empty and not tampered, which means automatic DNS.
    /// </summary>
    internal static (List<string> servers, bool tampered) SanitizeDnsServers(string dns)
    {
        var servers = new List<string>();
        bool tampered = false;
        foreach (var entry in (dns ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (IsPlainAddress(entry)) servers.Add(entry);
            else tampered = true;
        }
        return (servers, tampered);
    }

    private static bool IsPlainAddress(string s)
    {
        if (!IPAddress.TryParse(s, out var ip)) return false;
        // TryParse also takes IPv4 shorthand such as "1" or "0x7f.1"; only the form that reads
        // back unchanged is one a person set.
        if (ip.AddressFamily == AddressFamily.InterNetwork) return ip.ToString() == s;
        // A zone ("%12") or brackets would reach netsh as written, so IPv6 keeps to hex digits and colons.
        return ip.AddressFamily == AddressFamily.InterNetworkV6 && s.All(c => char.IsAsciiHexDigit(c) || c == ':' || c == '.');
    }
}
