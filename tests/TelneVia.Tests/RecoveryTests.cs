/*
 * Tests the file recovery code on in-memory drive images and hand-packed records, each with a
 * known answer. It covers the exFAT timestamp decoder, a deep scan of a FAT32 image built here,
 * extent streams over a patterned array, the restored-name helpers and the recycle bin index
 * parser. One scan test adds long-name slots to the same image the other scan test reads.
 */
using TelneVia.Models;
using TelneVia.Services;
using Xunit;

namespace TelneVia.Tests;

public class VolumeReaderTests
{
    [Fact]
    public void ExFatTimestampDecodesAndRejectsImpossibleDates()
    {
        // 2024-02-29 13:45:58: year 44 since 1980, month 2, day 29, hour 13, minute 45, second 58/2.
        uint packed = (44u << 25) | (2u << 21) | (29u << 16) | (13u << 11) | (45u << 5) | 29u;
        Assert.Equal(new DateTime(2024, 2, 29, 13, 45, 58), ExFatReader.ParseTimestamp(packed));
        Assert.Null(ExFatReader.ParseTimestamp(0));
        // 2023 has no 29 February.
        Assert.Null(ExFatReader.ParseTimestamp((43u << 25) | (2u << 21) | (29u << 16)));
    }
}

public class DeepScanTests
{
    /// <summary>
    /// One sector per cluster. Data starts after 32 reserved sectors and two one-sector FATs:
    /// sector 34, byte 17408.
    /// </summary>
    private const int Sector = 512, Reserved = 32, DataStart = (Reserved + 2) * Sector;

    private static int Cluster(int n) => DataStart + (n - 2) * Sector;

    // A 1x1 PNG with a 600-byte comment chunk, so it spans two clusters; CRCs precomputed.
    private static byte[] Png()
    {
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
        var data = "Comment\0"u8.ToArray().Concat(Enumerable.Repeat((byte)'x', 600)).ToArray();
        var chunk = new byte[] { 0, 0, 0x02, 0x60 }.Concat("tEXt"u8.ToArray()).Concat(data)
            .Concat(new byte[] { 0x4A, 0x5F, 0x8C, 0xFB }).ToArray();
        // The last 12 bytes are the IEND chunk (length, type, CRC), so the new chunk goes just
        // before it and IEND still ends the file.
        return png[..^12].Concat(chunk).Concat(png[^12..]).ToArray();
    }

    private static void Entry(byte[] img, int at, string name83, byte attr, int cluster, int size)
    {
        System.Text.Encoding.Latin1.GetBytes(name83).CopyTo(img, at);
        img[at + 11] = attr;
        BitConverter.GetBytes((ushort)cluster).CopyTo(img, at + 26);
        BitConverter.GetBytes(size).CopyTo(img, at + 28);
    }

    // FAT32, 512-byte clusters: PHOTOS\ holds a deleted PNG on free clusters 4-5; the root holds a
    // deleted file whose clusters 10-11 a live file now owns, and a deleted one on zeroed clusters.
    private static byte[] Fat32Image(byte[] png)
    {
        var img = new byte[(Reserved + 2 + 64) * Sector];
        "MSWIN4.1"u8.ToArray().CopyTo(img, 3);
        // Boot sector fields: bytes per sector at 11, sectors per cluster at 13, reserved sectors
        // at 14, FAT count at 16, total sectors at 32, sectors per FAT at 36 and root cluster at
        // 44, then the 0x55 0xAA signature.
        BitConverter.GetBytes((ushort)Sector).CopyTo(img, 11);
        img[13] = 1;
        BitConverter.GetBytes((ushort)Reserved).CopyTo(img, 14);
        img[16] = 2;
        BitConverter.GetBytes((uint)(Reserved + 2 + 64)).CopyTo(img, 32);
        BitConverter.GetBytes(1u).CopyTo(img, 36);
        BitConverter.GetBytes(2u).CopyTo(img, 44);
        img[510] = 0x55; img[511] = 0xAA;
        int fat = Reserved * Sector;
        // FAT entries 0 and 1 are reserved, 2 (root) and 3 (PHOTOS) end at once, and 10 chains to
        // 11. Entries 4, 5 and 20 stay 0, which marks them free.
        foreach (var (c, v) in new[] { (0, 0x0FFFFFF8u), (1, 0x0FFFFFFFu), (2, 0x0FFFFFFFu), (3, 0x0FFFFFFFu), (10, 11u), (11, 0x0FFFFFFFu) })
            BitConverter.GetBytes(v).CopyTo(img, fat + c * 4);

        Entry(img, Cluster(2), "PHOTOS     ", 0x10, 3, 0);
        Entry(img, Cluster(2) + 32, "NEWFILE TXT", 0x20, 10, 600);
        Entry(img, Cluster(2) + 64, "\u00E5EUSED  TXT", 0x20, 10, 600);
        // Cluster 20 is never written, so ONE.DOC's clusters hold only zeros.
        Entry(img, Cluster(2) + 96, "\u00E5ONE    DOC", 0x20, 20, 1024);
        Entry(img, Cluster(3), "\u00E5ICTURE PNG", 0x20, 4, png.Length);
        png.CopyTo(img, Cluster(4));
        "a newer file, written over the old one's clusters"u8.ToArray().CopyTo(img, Cluster(10));
        return img;
    }

    [Fact]
    public void DeepScanOffersTheIntactDeletedFileAndRefusesTheOthersWithTheirReasons()
    {
        var png = Png();
        var volume = new MemoryRawReader(Fat32Image(png));
        var result = new DeepScanService().Scan(volume, 1, 32L * 1024 * 1024, null, CancellationToken.None);

        Assert.True(result.Succeeded && result.ReadEverything);
        var found = Assert.Single(result.Candidates);
        // The deleted entry's first letter was overwritten by the 0xE5 marker, so the name shows ?
        // in its place.
        Assert.Equal(("?ICTURE.PNG", "PHOTOS", "PNG image"), (found.Name, found.ParentPath, found.DetectedFormat));
        // Every chunk CRC matched and IEND closes the file, so it is the top tier.
        Assert.Equal(RecoveryTier.Verified, found.Verdict.Tier);
        // Equality with the PNG's own hash means the scan read exactly the entry's size across
        // both clusters.
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(png)), found.ContentSha256);
        Assert.Equal(1, found.SourceDiskNumber);

        var refused = result.Refusals.ToDictionary(r => r.Name!, r => r.Reason);
        Assert.Equal(RefusalReason.BlocksReused, refused["?EUSED.TXT"]);
        Assert.Equal(RefusalReason.ContentsGone, refused["?ONE.DOC"]);

        // Narrowed to PHOTOS, the root's deleted files are not judged at all.
        var narrowed = new DeepScanService().Scan(volume, 1, 32L * 1024 * 1024, "PHOTOS", CancellationToken.None);
        Assert.Single(narrowed.Candidates);
        Assert.Empty(narrowed.Refusals);
    }

    [Fact]
    public void DeepScanReportsADriveItCannotReadInsteadOfAnEmptyResult()
    {
        // 4096 zero bytes carry no boot signature or filesystem name, so the scan must fail with a
        // reason rather than return an empty success.
        var result = new DeepScanService().Scan(new MemoryRawReader(new byte[4096]), 1, 1024, null, CancellationToken.None);
        Assert.False(result.Succeeded);
        Assert.Contains("isn't formatted as NTFS, FAT32 or exFAT", result.FailureReason);
        Assert.Empty(result.Candidates);
    }

    [Fact]
    public void ExtentStreamsReadAcrossExtentsAtUnalignedOffsetsAndStopAtTheDriveEnd()
    {
        // Values run 0 to 250 and repeat every 251 bytes, so a byte read from the wrong offset
        // shows up as a mismatch.
        var disk = Enumerable.Range(0, 4096).Select(i => (byte)(i % 251)).ToArray();
        var reader = new MemoryRawReader(disk);
        var expected = disk[700..1000].Concat(disk[2000..2800]).ToArray();

        // Length 1100 takes all 300 bytes of the first extent and only 800 of the second's 1000.
        using var multi = new MultiExtentStream(reader, new[] { (700L, 300L), (2000L, 1000L) }, 1100);
        Assert.Equal(1100, multi.Length);
        var got = new List<byte>();
        var chunk = new byte[7];
        for (int n; (n = multi.Read(chunk, 0, chunk.Length)) > 0;) got.AddRange(chunk[..n]);
        Assert.Equal(expected, got);

        // A read straddling the seam between the two extents.
        multi.Position = 295;
        var seam = new byte[10];
        multi.ReadExactly(seam);
        Assert.Equal(disk[995..1000].Concat(disk[2000..2005]), seam);

        using var single = new ExtentStream(reader, 513, 100);
        var one = new byte[100];
        single.ReadExactly(one);
        Assert.Equal(disk[513..613], one);

        // Bytes the drive doesn't have are a read failure, never zeros.
        using var past = new ExtentStream(reader, 4000, 200);
        Assert.Throws<IOException>(() => past.ReadExactly(new byte[200]));
    }

    // A deleted long-name slot: 0xE5 marker, attribute 0x0F, the short name's checksum at 13.
    private static byte[] LongNameSlot(string name, string shortName83)
    {
        var slot = new byte[32];
        // Offset 0 normally holds the slot's sequence number; here 0xE5 marks it deleted, and 0x0F
        // at 11 marks a long-name slot.
        slot[0] = 0xE5; slot[11] = 0x0F;
        byte sum = 0;
        foreach (var c in System.Text.Encoding.Latin1.GetBytes(shortName83)) sum = (byte)(((sum & 1) << 7) + (sum >> 1) + c);
        slot[13] = sum;
        // Byte offsets of the 13 UTF-16 characters a slot holds; after the name comes one NUL,
        // then 0xFFFF padding.
        int[] at = { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 };
        for (int i = 0; i < at.Length; i++)
            BitConverter.GetBytes(i < name.Length ? name[i] : i == name.Length ? '\0' : '\uFFFF').CopyTo(slot, at[i]);
        return slot;
    }

    [Fact]
    public void DeepScanKeepsADeletedFilesOwnLongNameAndDropsAnotherFiles()
    {
        var png = Png();
        var img = Fat32Image(png);
        // PHOTOS: "[draft].png" (alias _DRAFT~1.PNG) heads the deleted PNG.
        LongNameSlot("[draft].png", "_DRAFT~1PNG").CopyTo(img, Cluster(3));
        Entry(img, Cluster(3) + 32, "\u00E5DRAFT~1PNG", 0x20, 4, png.Length);
        // Root: a stale slot left by "Holiday.jpg" sits before the deleted ONE.DOC.
        LongNameSlot("Holiday.jpg", "HOLIDAY JPG").CopyTo(img, Cluster(2) + 96);
        // ONE.DOC moves down one slot. The Holiday.jpg slot's checksum is of a different short
        // name, so the scan must not attach it.
        Entry(img, Cluster(2) + 128, "\u00E5ONE    DOC", 0x20, 20, 1024);

        var result = new DeepScanService().Scan(new MemoryRawReader(img), 1, 32L * 1024 * 1024, null, CancellationToken.None);

        Assert.Equal("[draft].png", Assert.Single(result.Candidates).Name);
        Assert.Contains(result.Refusals, r => r.Name == "?ONE.DOC");
        Assert.DoesNotContain(result.Refusals, r => r.Name == "Holiday.jpg");
    }

    [Fact]
    public void RestoredNamesAreOnesWindowsAcceptsAndNeverOverwrite()
    {
        // ? is not allowed in a Windows file name and becomes _, and a reserved device name such
        // as CON gains a leading _. A name of only spaces and dots, or null, falls back to the
        // second argument.
        Assert.Equal("_ICTURE.PNG", DeepScanService.SanitizeFileName("?ICTURE.PNG", "x"));
        Assert.Equal("_CON.txt", DeepScanService.SanitizeFileName("CON.txt", "x"));
        Assert.Equal("recovered-file", DeepScanService.SanitizeFileName(" .. ", "recovered-file"));
        Assert.Equal("recovered-file", DeepScanService.SanitizeFileName(null, "recovered-file"));

        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "a.txt"), "");
            Assert.Equal(Path.Combine(dir, "a (1).txt"), DeepScanService.UniquePath(dir, "a.txt"));
        }
        finally { Directory.Delete(dir, true); }
    }
}

public class RecycleBinRecordTests
{
    /// <summary>
    /// Builds an index record: an 8-byte version, an 8-byte size, the deletion time as an 8-byte
    /// UTC FILETIME, then the UTF-16 path with its terminator. Version 2 puts a 4-byte character
    /// count, terminator included, before the path; other versions pad the path to a fixed 520
    /// bytes.
    /// </summary>
    private static byte[] Record(long version, string path, long size = 1234)
    {
        var chars = System.Text.Encoding.Unicode.GetBytes(path + "\0");
        var head = BitConverter.GetBytes(version).Concat(BitConverter.GetBytes(size))
            .Concat(BitConverter.GetBytes(new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc).ToFileTimeUtc()));
        return version == 2
            ? head.Concat(BitConverter.GetBytes(path.Length + 1)).Concat(chars).ToArray()
            : head.Concat(chars).Concat(new byte[520 - chars.Length]).ToArray();
    }

    [Fact]
    public void IndexRecordsOfBothVersionsParseAndUnusableOnesAreRefused()
    {
        Assert.True(RecycleBinIndexService.TryParseMetadata(Record(2, @"D:\Photos\cat.jpg"), out var size, out var deleted, out var path));
        Assert.Equal((1234L, @"D:\Photos\cat.jpg"), (size, path));
        Assert.Equal(new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc), deleted);
        Assert.True(RecycleBinIndexService.TryParseMetadata(Record(1, @"C:\notes.txt"), out _, out _, out path));
        Assert.Equal(@"C:\notes.txt", path);

        // A bare name would resolve against the current folder, and version 3 isn't a format we know.
        Assert.False(RecycleBinIndexService.TryParseMetadata(Record(2, "cat.jpg"), out _, out _, out _));
        Assert.False(RecycleBinIndexService.TryParseMetadata(Record(3, @"D:\cat.jpg"), out _, out _, out _));
        // The index file's name is the data file's name with $R replaced by $I.
        Assert.Equal("$Iabc.jpg", RecycleBinIndexService.IndexNameFor("$Rabc.jpg"));
    }
}
