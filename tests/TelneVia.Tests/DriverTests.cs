/*
 * Tests which offered driver updates may install unattended under each scope, how the catalog
 * query key is cut from a hardware ID, and that a cancelled NVIDIA check ends in cancellation.
 */
using TelneVia.Models;
using TelneVia.Services;
using Xunit;
using static TelneVia.Services.DriverService;

namespace TelneVia.Tests;

public class DriverTests
{
    /// <summary>
    /// Every offer built here is UpdateAvailable, so each refusal below comes from the category,
    /// title or browse-only flag.
    /// </summary>
    private static DriverInfo Offer(DriverCategory category, string? title = null, bool browseOnly = false) => new()
    {
        DeviceName = "device", Category = category, UpdateTitle = title, IsBrowseOnly = browseOnly,
        Status = DriverUpdateStatus.UpdateAvailable,
    };

    [Fact]
    public void UnattendedInstallTakesOnlyPlainUpdatesAndGamingOnlyKeepsToGamingDevices()
    {
        Assert.True(IsEligibleForUnattendedInstall(Offer(DriverCategory.Network), DriverAutoScope.GamingOnly));
        // Network counts toward the gaming scope and Audio does not, though AllSafe admits Audio.
        Assert.False(IsEligibleForUnattendedInstall(Offer(DriverCategory.Audio), DriverAutoScope.GamingOnly));
        Assert.True(IsEligibleForUnattendedInstall(Offer(DriverCategory.Audio), DriverAutoScope.AllSafe));

        // A manual download, firmware, an NVIDIA graphics driver or no offer at all is never installed unattended.
        Assert.False(IsEligibleForUnattendedInstall(Offer(DriverCategory.Network, browseOnly: true), DriverAutoScope.AllSafe));
        Assert.False(IsEligibleForUnattendedInstall(Offer(DriverCategory.Firmware), DriverAutoScope.AllSafe));
        Assert.False(IsEligibleForUnattendedInstall(Offer(DriverCategory.Display, "NVIDIA - Display"), DriverAutoScope.AllSafe));
        Assert.False(IsEligibleForUnattendedInstall(new DriverInfo { Category = DriverCategory.Network }, DriverAutoScope.AllSafe));
    }

    [Fact]
    public void CatalogIsAskedByTheHardwareIdWithoutSubsystemOrRevision()
    {
        // The prefix keeps everything before the SUBSYS and REV parts. Surrounding spaces are
        // trimmed, and null gives an empty string.
        Assert.Equal(@"PCI\VEN_8086&DEV_15F3", CatalogDriverService.HwidPrefix(@"PCI\VEN_8086&DEV_15F3&SUBSYS_00008086&REV_03"));
        Assert.Equal(@"USB\VID_046D&PID_C52B", CatalogDriverService.HwidPrefix(@" USB\VID_046D&PID_C52B&REV_1203 "));
        Assert.Equal("", CatalogDriverService.HwidPrefix(null));
    }

    [Fact]
    public async Task CancelledNvidiaCheckIsACancelNotAnUndeterminedVersion()
    {
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // The token is cancelled before the call, so the check must throw. ThrowsAnyAsync also
        // accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => new NvidiaDriverService().CheckGpuDriverAsync("NVIDIA GeForce RTX 4090", cts.Token));
    }
}
