using TelneVia.Models;
using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

public class DriverTests
{
    private static DriverInfo Offer(string name, string current, DateTime currentDate, string? offered, DateTime? offeredDate,
        DriverUpdateStatus status = DriverUpdateStatus.UpdateAvailable) => new()
    {
        DeviceName = name, DeviceId = "PCI\\" + name, CurrentVersion = current, CurrentDate = currentDate,
        NewVersion = offered, NewDriverDate = offeredDate, Status = status,
    };

    [Fact]
    public void SanityHoldsBackOffersDatedBeforeTheFloorOrOlderThanInstalled()
    {
        var installed = new DateTime(2023, 5, 1);
        var good = Offer("good", "31.0.101.4502", installed, "31.0.101.5333", new DateTime(2024, 3, 1));
        var ancient = Offer("ancient", "1.0.0.1", new DateTime(2009, 1, 1), "6.1.7600.16385", new DateTime(2010, 6, 21));
        var lowerVersion = Offer("lower", "31.0.101.4502", installed, "30.0.100.9805", new DateTime(2024, 3, 1));
        var olderDate = Offer("older", "10.0.1.1", installed, "10.0.1.2", new DateTime(2022, 1, 1));
        // A vendor driver over a generic one is on another version scale: a lower number is no fault.
        var vendor = Offer("vendor", "10.0.22621.1", installed, "6.0.1.8", new DateTime(2024, 3, 1),
            DriverUpdateStatus.VendorDriverAvailable);
        var current = Offer("current", "1.0.0.1", new DateTime(2001, 1, 1), null, null, DriverUpdateStatus.UpToDate);

        var dubious = DriverVersionSanity.FilterDubious(new[] { good, ancient, lowerVersion, olderDate, vendor, current });

        Assert.Equal(new[] { ancient, lowerVersion, olderDate }, dubious);
    }

    [Fact]
    public void OnlyInstallsWhoseVersionMovedAndWereNotAlreadyCurrentAreVerified()
    {
        var moved = Offer("moved", "1.0.0.1", DateTime.Today, "1.0.0.2", DateTime.Today);
        var unchanged = Offer("unchanged", "2.0.0.1", DateTime.Today, "2.0.0.2", DateTime.Today);
        var wasCurrent = Offer("wascurrent", "3.0.0.1", DateTime.Today, null, null, DriverUpdateStatus.UpToDate);
        var unread = Offer("unread", "4.0.0.1", DateTime.Today, "4.0.0.2", DateTime.Today);
        var attempted = new[] { moved, unchanged, wasCurrent, unread }.Select(d => (d, d.CurrentVersion)).ToList();
        // What the installer leaves behind: the read-back version where it changed.
        moved.CurrentVersion = "1.0.0.2";
        wasCurrent.CurrentVersion = "3.0.0.9";
        unread.CurrentVersion = "";

        var verified = DriverVerification.PartitionAttempted(attempted,
            new HashSet<string>(new[] { wasCurrent.ToJsonKey() }, StringComparer.OrdinalIgnoreCase));

        var only = Assert.Single(verified);
        Assert.Equal(("moved", "1.0.0.1", "1.0.0.2"), (only.Name, only.FromVersion, only.ToVersion));
    }
}
