/*
 * Tests HostsBlockService against a hosts file in a temporary folder. It also covers DohService's
 * resolver list and the arguments built for each resolver, and PrivacyService's catalog for unique
 * ids, its caution rows and value types that match their registry kinds.
 */
using Microsoft.Win32;
using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

public class HostsBlockTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("hosts-").FullName;
    /// <summary>
    /// The service is constructed with this path, so no test touches the system hosts file.
    /// </summary>
    private string Hosts => Path.Combine(_dir, "hosts");

    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    private const string UserHosts = "# my hosts\r\n127.0.0.1 localhost\r\n0.0.0.0 my-own-block.example\r\n";

    [Fact]
    public void BlockIsWrittenOnceKeepsUserLinesAndRevertRemovesOnlyOurs()
    {
        File.WriteAllText(Hosts, UserHosts);
        var svc = new HostsBlockService(Hosts);

        Assert.True(svc.WriteBlock(HostsCategory.Porn | HostsCategory.Gambling));
        Assert.True(svc.WriteBlock(HostsCategory.Porn));
        var text = File.ReadAllText(Hosts);
        Assert.StartsWith(UserHosts, text);
        // Splitting on \n leaves the \r on each line, so lines are matched with StartsWith and
        // Trim.
        Assert.Single(text.Split('\n'), l => l.StartsWith("# === BRUTAL BLOCK START"));
        Assert.Single(text.Split('\n'), l => l.Trim() == "0.0.0.0 pornhub.com");
        // The second apply replaced the first: the dropped category is gone.
        Assert.DoesNotContain("bet365.com", text);

        Assert.True(svc.RemoveBlock());
        // Removal returns the file byte for byte to the user's original text.
        Assert.Equal(UserHosts, File.ReadAllText(Hosts));
    }

    [Fact]
    public void NoCategoryWritesNoBlockAndAHalfBlockLosesNoUserLine()
    {
        File.WriteAllText(Hosts, UserHosts);
        var svc = new HostsBlockService(Hosts);
        // None still returns true but writes nothing, not even empty markers.
        Assert.True(svc.WriteBlock(HostsCategory.None));
        Assert.Equal(UserHosts, File.ReadAllText(Hosts));

        // A start marker whose end was lost takes only our entries right after it.
        File.WriteAllText(Hosts, UserHosts + "# === BRUTAL BLOCK START ===\r\n0.0.0.0 xnxx.com\r\n10.0.0.5 nas.lan\r\n");
        Assert.True(svc.RemoveBlock());
        Assert.Equal(UserHosts + "10.0.0.5 nas.lan\r\n", File.ReadAllText(Hosts));
    }

    [Fact]
    public void FilterServersAreTheFilteringResolversOnly()
    {
        Assert.True(HostsBlockService.IsFilterDnsServer("94.140.14.14"));
        // Surrounding spaces are trimmed before matching.
        Assert.True(HostsBlockService.IsFilterDnsServer(" 94.140.15.15 "));
        Assert.False(HostsBlockService.IsFilterDnsServer("1.1.1.1"));
        // A resolver outside the filtering set and a private LAN address both answer false.
        Assert.False(HostsBlockService.IsFilterDnsServer("192.168.1.1"));
    }
}

public class DohTests
{
    [Fact]
    public void ResolversFollowTheProviderRadiosAndRegisterBothAddressesWithTheirTemplate()
    {
        // The Privacy Center's radios carry Tag 0, 1, 2 in this order.
        Assert.Equal(new[] { "Cloudflare", "Google", "Quad9" }, DohService.Resolvers.Select(r => r.Name));

        var quad9 = DohService.Resolvers[2];
        // add: true yields one command per resolver address, both carrying the same DoH template
        // and fallback options.
        var add = DohService.EncryptionArgs(quad9, add: true);
        Assert.Equal(2, add.Length);
        Assert.Contains("server=9.9.9.9 ", add[0]);
        Assert.Contains("server=149.112.112.112 ", add[1]);
        Assert.All(add, a => Assert.Contains("dohtemplate=https://dns.quad9.net/dns-query autoupgrade=yes udpfallback=yes", a));
        Assert.All(add, a => Assert.StartsWith("dns add encryption", a));
        // add: false builds the same commands with set in place of add.
        Assert.All(DohService.EncryptionArgs(quad9, add: false), a => Assert.StartsWith("dns set encryption", a));
    }
}

public class PrivacyCatalogTests
{
    [Fact]
    public void CatalogIdsAreUniqueOnlyCautionRowsAreCautionAndValuesMatchTheirKind()
    {
        var all = PrivacyService.Catalog();
        // The page indexes the settings by Id, which throws on a repeat.
        Assert.Equal(all.Count, all.Select(s => s.Id).Distinct().Count());
        // Boost and "Apply recommended" skip caution rows, so only these two may be caution.
        Assert.Equal(new[] { "location", "recall" }, all.Where(s => s.Caution).Select(s => s.Id));
        foreach (var t in all.SelectMany(s => s.Tweaks))
        {
            // SetValue refuses a value whose type does not match the kind.
            var type = t.Kind == RegistryValueKind.DWord ? typeof(int) : typeof(string);
            Assert.IsType(type, t.PrivacyValue);
            // A null default is allowed and skips the check.
            if (t.DefaultValue != null) Assert.IsType(type, t.DefaultValue);
        }
    }
}
