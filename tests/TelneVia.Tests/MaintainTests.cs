/*
 * Tests how DriverTally counts driver statuses, with or without vendor drivers folded into
 * updates. Also tests how the disk analyzer sizes top-level folders and groups duplicate files in
 * a throwaway tree.
 */
using TelneVia.Models;
using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

public class MaintainTests
{
    [Fact]
    public void DriverTallyKeepsVendorDriversOnTheirOwnChipUnlessDriversShareARow()
    {
        var drivers = new[]
        {
            DriverUpdateStatus.UpdateAvailable, DriverUpdateStatus.UpdateAvailable, DriverUpdateStatus.VendorDriverAvailable,
            DriverUpdateStatus.DriverMissing, DriverUpdateStatus.DeviceProblem, DriverUpdateStatus.Failed,
            DriverUpdateStatus.Outdated, DriverUpdateStatus.UpToDate,
        }.Select(s => new DriverInfo { Status = s }).ToList();

        // The Drivers page's "No updates offered" with vendor drivers present rests on Update leaving them out.
        Assert.Equal(new DriverTally(Missing: 1, Vendor: 1, Flagged: 1, Failed: 1, Update: 2), DriverTally.Of(drivers, false));
        // With true, the one vendor driver joins the two plain updates, for 3.
        Assert.Equal(3, DriverTally.Of(drivers, true).Update);
    }

    [Fact]
    public async Task DiskAnalyzerRollsUpTopFoldersAndFindsOnlyTrueDuplicates()
    {
        string root = Path.Combine(Path.GetTempPath(), "tv-analyze-" + Guid.NewGuid().ToString("N"));
        try
        {
            // 1,048,676 bytes from a fixed seed. The differing copy keeps that size and every byte
            // but the last, so size and the start of the file cannot tell it from the others.
            var same = new byte[(1 << 20) + 100];
            new Random(7).NextBytes(same);
            var tailDiffers = (byte[])same.Clone();
            tailDiffers[^1] ^= 0xFF;   // same size and head, other content
            Directory.CreateDirectory(Path.Combine(root, "Games", "Deep"));
            Directory.CreateDirectory(Path.Combine(root, "Media"));
            File.WriteAllBytes(Path.Combine(root, "Games", "Deep", "a.bin"), same);
            File.WriteAllBytes(Path.Combine(root, "Media", "b.bin"), same);
            File.WriteAllBytes(Path.Combine(root, "Media", "c.bin"), tailDiffers);
            File.WriteAllBytes(Path.Combine(root, "loose.txt"), new byte[10]);

            var r = await new DiskAnalyzerService().AnalyzeAsync(root);

            // Three large files plus the 10-byte loose one make 3,146,038 bytes.
            Assert.Equal(3L * same.Length + 10, r.TotalBytes);
            // Folders come largest first. Games counts its Deep subfolder's file, and files
            // directly in the root are listed as (root files).
            Assert.Equal(new[] { ("Media", 2L * same.Length), ("Games", (long)same.Length), ("(root files)", 10L) },
                r.Folders.Select(f => (f.Name, f.SizeBytes)).ToArray());
            // a.bin and b.bin form the single set, and c.bin is left out.
            var set = Assert.Single(r.Duplicates);
            Assert.Equal(new[] { "a.bin", "b.bin" }, set.Paths.Select(Path.GetFileName).OrderBy(n => n).ToArray());
        }
        finally { try { Directory.Delete(root, true); } catch { } }
    }
}
