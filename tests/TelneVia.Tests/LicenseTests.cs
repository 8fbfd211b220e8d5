/*
 * Tests the order in which ComputeProState weighs offline grace, expiry, the grace window and GPN.
 */
using TelneVia.Models;
using Xunit;

namespace TelneVia.Tests;

public class LicenseStateTests
{
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void OfflineGraceLapseBeatsEverything()
    {
        // An ended offline grace yields Expired even with expiry a month ahead and GPN set.
        Assert.Equal(LicenseType.Expired,
            LicenseState.ComputeProState(Now, offlineGraceExpired: true, Now.AddDays(30), Now.AddDays(40), hasGpn: true));
    }

    [Fact]
    public void PastExpiryIsGraceThenExpired_UnlessGpnIsActive()
    {
        Assert.Equal(LicenseType.Pro, LicenseState.ComputeProState(Now, false, Now.AddDays(1), Now.AddDays(8), false));
        // One day past expiry but before the second date gives ProGrace. Once both dates pass it
        // is Expired, unless GPN is set.
        Assert.Equal(LicenseType.ProGrace, LicenseState.ComputeProState(Now, false, Now.AddDays(-1), Now.AddDays(6), false));
        Assert.Equal(LicenseType.Expired, LicenseState.ComputeProState(Now, false, Now.AddDays(-9), Now.AddDays(-2), false));
        Assert.Equal(LicenseType.Pro, LicenseState.ComputeProState(Now, false, Now.AddDays(-9), Now.AddDays(-2), true));
    }
}
