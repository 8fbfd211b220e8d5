using TelneVia.Controls;
using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

public class EditionTests
{
    [Fact]
    public void StoreEditionDoesNotOfferSmartRouteAndOpensConnectionTestsInstead()
    {
        try
        {
            AppEdition.SetForTests(false);
            Assert.True(EditionNav.IsOffered("NavGpn"));
            Assert.Equal("NavGpn", EditionNav.Resolve("NavGpn"));

            AppEdition.SetForTests(true);
            Assert.False(EditionNav.IsOffered("NavGpn"));
            Assert.True(EditionNav.IsOffered("NavRoute"));
            Assert.Equal("NavRoute", EditionNav.Resolve("NavGpn"));
        }
        finally { AppEdition.SetForTests(false); }
    }

    [Fact]
    public void NamesRoutingFlagsRelayWordsButNotRoutesOrRouters()
    {
        Assert.True(EditionCopy.NamesRouting("A relay can sometimes route around it."));
        Assert.True(EditionCopy.NamesRouting("Your route is already good — a GPN would only add latency."));
        Assert.True(EditionCopy.NamesRouting("https://www.vendor.example/smart-route"));
        Assert.False(EditionCopy.NamesRouting("Your route is good."));
        Assert.False(EditionCopy.NamesRouting("the cause is usually Wi-Fi, the router, or the access line"));
        Assert.False(EditionCopy.NamesRouting(null));
    }

    [Fact]
    public void StoreAnnouncementIsHiddenForRoutingAndLosesAButtonThatMayNotOpen()
    {
        Assert.Equal(EditionCopy.AnnouncementVerdict.Hide,
            EditionCopy.StoreAnnouncementVerdict("Smart Route is faster", "New relays", "Try it", "https://x.example/"));
        Assert.Equal(EditionCopy.AnnouncementVerdict.ShowWithoutCta,
            EditionCopy.StoreAnnouncementVerdict("Sale", "20% off this week", "Buy", "https://x.example/renew?plan=ultra"));
        Assert.Equal(EditionCopy.AnnouncementVerdict.Show,
            EditionCopy.StoreAnnouncementVerdict("Sale", "20% off this week", "Buy", "https://x.example/renew"));
        Assert.True(EditionCopy.AnnouncementCtaMayOpen("https://x.example/smart-route", isStore: false));
        Assert.False(EditionCopy.AnnouncementCtaMayOpen("https://x.example/smart-route", isStore: true));
    }

    [Fact]
    public void StoreCheckoutDropsOnlyTheUltraPlan()
    {
        const string ultra = "https://vendor-site.example/renew?plan=ultra&key=K#pro";
        Assert.Equal(ultra, EditionCopy.CheckoutUrl(ultra, isStore: false));
        Assert.Equal("https://vendor-site.example/renew?key=K#pro", EditionCopy.CheckoutUrl(ultra, isStore: true));
        Assert.Equal("https://vendor-site.example/renew", EditionCopy.CheckoutUrl("https://vendor-site.example/renew?plan=ultra", true));
        Assert.Equal("mailto:support@vendor-site.example", EditionCopy.CheckoutUrl("mailto:support@vendor-site.example", true));
    }
}

public class NavigationHistoryTests
{
    [Fact]
    public void FullHistoryDropsTheOldestPage()
    {
        var h = new NavigationHistory(2);
        h.Push("NavHome", 0);
        h.Push("NavBoost", 10);
        h.Push("NavOptimize", 20);
        var tried = new List<string>();
        Assert.Null(h.Back(e => { tried.Add(e.NavKey); return false; }));
        Assert.Equal(new[] { "NavOptimize", "NavBoost" }, tried);
        Assert.False(h.CanGoBack);
    }

    [Fact]
    public void BackSkipsAndDropsPagesThatRefuseAndPeekShowsTheNextOne()
    {
        var h = new NavigationHistory(30);
        h.Push("NavHome", 120);
        h.Push("NavBoost", 0);
        h.Push("NavRestore", 5);
        Assert.Equal("NavRestore", h.Peek()?.NavKey);

        // NavRestore is the page already open, NavBoost fails to open.
        Assert.Equal(new NavigationEntry("NavHome", 120), h.Back(e => e.NavKey == "NavHome"));
        Assert.Null(h.Peek());

        h.Push("NavHome", 0);
        h.Clear();
        Assert.False(h.CanGoBack);
    }
}

public class LeaveGuardTests
{
    [Fact]
    public void NothingHeldLeavesAStrayPressStaysAndABackClickAsks()
    {
        Assert.Equal(LeaveVerdict.Leave, LeaveGuard.Decide(null, deliberate: false));
        Assert.Equal(LeaveVerdict.Leave, LeaveGuard.Decide(null, deliberate: true));
        Assert.Equal(LeaveVerdict.Stay, LeaveGuard.Decide("the scan", deliberate: false));
        Assert.Equal(LeaveVerdict.Ask, LeaveGuard.Decide("the scan", deliberate: true));
        Assert.Contains("the driver install", LeaveGuard.StayMessage("the driver install"));
        Assert.Contains("stops the driver install", LeaveGuard.AskMessage("the driver install"));
    }
}

public class AnnouncementTests
{
    [Fact]
    public void ServerBodyParsesAndNullStringsReadAsEmpty()
    {
        var a = AnnouncementService.Parse("""
            {"id":"sale-7","active":true,"title":"Sale","body":"20% off","cta_text":"Buy",
             "cta_url":"https://vendor.example/renew","type":"update"}
            """);
        Assert.Equal(("sale-7", true, "Sale", "20% off", "Buy", "https://vendor.example/renew", "update"),
            (a.Id, a.Active, a.Title, a.Body, a.CtaText, a.CtaUrl, a.Type));

        // The banner calls CtaUrl.StartsWith, so a null from the server must not come through.
        var bare = AnnouncementService.Parse("""{"active":true,"cta_url":null}""");
        Assert.Equal(("", ""), (bare.Id, bare.CtaUrl));

        Assert.False(AnnouncementService.Parse("{}").Active);
        Assert.Throws<InvalidDataException>(() => AnnouncementService.Parse("\"" + new string('x', 70_000) + "\""));
    }
}
