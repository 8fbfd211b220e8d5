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
