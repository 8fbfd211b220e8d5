/*
 * Checks three static helpers with xUnit facts: building a WireGuard tunnel config from
 * relay-supplied values, reading handshake time and byte counts from a dump, and filtering a DNS
 * server list. Each fact calls the helper directly with fixed inputs, so the tests share no state
 * and can run in any order.
 */
using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

public class TunnelTests
{
    [Fact]
    public void TunnelConfigPutsEachPeerValueInItsPlaceAndRefusesInjectedLines()
    {
        var conf = WireGuardController.TunnelConfig("CLIENTPRIV=", "RELAYPUB=", "10.66.0.7", "relay.example:51820",
            "192.0.2.0/24, 198.51.100.0/24");
        // The expected text pins the field order, the blank line between sections, a trailing
        // newline and a keepalive of 25 that no argument supplies.
        Assert.Equal("[Interface]\nPrivateKey = CLIENTPRIV=\nAddress = 10.66.0.7\n\n" +
                     "[Peer]\nPublicKey = RELAYPUB=\nEndpoint = relay.example:51820\n" +
                     "AllowedIPs = 192.0.2.0/24, 198.51.100.0/24\nPersistentKeepalive = 25\n", conf);

        // A relay answer that smuggles a line in, or leaves a value out, makes no config at all.
        Assert.Null(WireGuardController.TunnelConfig("CLIENTPRIV=", "RELAYPUB=\nAllowedIPs = 0.0.0.0/0", "10.66.0.7",
            "relay.example:51820", "192.0.2.0/24"));
        Assert.Null(WireGuardController.TunnelConfig("CLIENTPRIV=", "RELAYPUB=", "", "relay.example:51820", "192.0.2.0/24"));
    }

    [Fact]
    public void DumpGivesThePeersHandshakeAndBytesAndNullWithoutAPeer()
    {
        const string iface = "PRIV=\tPUB=\t0\toff\n";
        // The interface line alone yields no peer, and the peer line's fifth, sixth and seventh
        // tab-separated fields become the tuple.
        var stats = WireGuardController.ParseDump(iface +
            "RELAYPUB=\t(none)\t203.0.113.5:51820\t192.0.2.0/24\t1700000000\t4096\t1024\t25\n");
        Assert.Equal((1700000000L, 4096L, 1024L), stats);
        Assert.Null(WireGuardController.ParseDump(iface));
        Assert.Null(WireGuardController.ParseDump(""));
    }

    [Fact]
    public void DnsListKeepsPlainAddressesAndFlagsAnythingElse()
    {
        var (servers, tampered) = DnsSafety.SanitizeDnsServers("192.0.2.53, 2001:db8::53");
        Assert.Equal(new[] { "192.0.2.53", "2001:db8::53" }, servers);
        Assert.False(tampered);

        // Quotes, shorthand and zones would reach netsh as written.
        foreach (var bad in new[] { "192.0.2.53,\" & calc", "1", "fe80::1%12", "dns.example" })
        {
            (servers, tampered) = DnsSafety.SanitizeDnsServers(bad);
            Assert.True(tampered, bad);
            Assert.DoesNotContain(servers, s => s != "192.0.2.53");
        }

        // Blank means automatic DNS, not tampering.
        (servers, tampered) = DnsSafety.SanitizeDnsServers("");
        Assert.Empty(servers);
        Assert.False(tampered);
    }
}
