using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TelneVia.Services;

/// <summary>
/// Looks at what a found file's bytes say about themselves: whether they are all one value
/// (what a drive hands back for blocks it has discarded), which format their opening bytes
/// announce, and whether that format's own structure runs from the first byte to the last.
/// The file's name plays no part — a name says what a file was called, not what is there now.
///
/// Every label ends in " image", " video", " audio", " archive" or " document", which is what
/// the Recover page groups its chips by.
/// </summary>
internal static class ContentInspector
{
    internal static ContentFinding Inspect(Stream contents, long budget, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(contents);
        long length = contents.Length;
        // Only the first `budget` bytes are read; a larger file is sampled, never read past it.
        long want = Math.Min(length, Math.Min(Math.Max(0, budget), Array.MaxLength));
        if (want <= 0) return new ContentFinding(ContentEvidence.NotRead, null!, false, null!, 0L);

        var bytes = new byte[want];
        int read = 0;
        while (read < want)
        {
            ct.ThrowIfCancellationRequested();
            int n = contents.Read(bytes, read, (int)Math.Min(want - read, 1024 * 1024));
            if (n <= 0) break;
            read += n;
        }
        if (read == 0) return new ContentFinding(ContentEvidence.Unreadable, null!, false, null!, 0L);

        var data = bytes.AsSpan(0, read);
        string sha = Convert.ToHexStringLower(SHA256.HashData(data));
        bool inFull = read == length;
        string? format = DetectFormat(data);

        ContentEvidence evidence;
        if (data.IndexOfAnyExcept(data[0]) < 0) evidence = ContentEvidence.Blank;
        else if (format is null) evidence = ContentEvidence.NonTrivial;
        // A sample can show the start is a real file of this kind, never that the end is.
        else if (!inFull) evidence = ContentEvidence.FormatConsistent;
        else evidence = Grade(format, data);

        return new ContentFinding(evidence, format!, inFull, sha, read);
    }

    /// <summary>The format the opening bytes announce, or null when none we know.</summary>
    internal static string? DetectFormat(ReadOnlySpan<byte> d)
    {
        if (d.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return "JPEG image";
        if (d.StartsWith(PngSignature)) return "PNG image";
        if (d.StartsWith("GIF87a"u8) || d.StartsWith("GIF89a"u8)) return "GIF image";
        // "BM" alone is two letters of anything; the reserved words must be zero as well.
        if (d.Length >= 14 && d.StartsWith("BM"u8) && BinaryPrimitives.ReadUInt32LittleEndian(d[6..]) == 0) return "BMP image";
        if (d.StartsWith("II*\0"u8) || d.StartsWith("MM\0*"u8)) return "TIFF image";
        if (d.Length >= 12 && d.StartsWith("RIFF"u8))
        {
            var kind = d.Slice(8, 4);
            if (kind.SequenceEqual("WEBP"u8)) return "WebP image";
            if (kind.SequenceEqual("WAVE"u8)) return "WAV audio";
            if (kind.SequenceEqual("AVI "u8)) return "AVI video";
        }
        if (d.Length >= 12 && d.Slice(4, 4).SequenceEqual("ftyp"u8))
        {
            var brand = Encoding.ASCII.GetString(d.Slice(8, 4));
            return brand switch
            {
                "heic" or "heix" or "mif1" or "msf1" => "HEIC image",
                "M4A " or "M4B " => "M4A audio",
                "qt  " => "QuickTime video",
                _ => "MP4 video",
            };
        }
        if (d.StartsWith(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 })) return "Matroska video";
        if (d.StartsWith("ID3"u8)) return "MP3 audio";
        if (d.StartsWith("fLaC"u8)) return "FLAC audio";
        if (d.StartsWith("OggS"u8)) return "Ogg audio";
        if (d.StartsWith("%PDF-"u8)) return "PDF document";
        if (d.StartsWith(@"{\rtf"u8)) return "RTF document";
        if (d.StartsWith(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 })) return "Office document";
        if (d.StartsWith("PK\x03\x04"u8))
        {
            // Word, Excel and PowerPoint files are ZIPs whose first entry names their content types.
            int nameLength = d.Length >= 30 ? BinaryPrimitives.ReadUInt16LittleEndian(d[26..]) : 0;
            return d.Length >= 30 + nameLength && d.Slice(30, nameLength).SequenceEqual("[Content_Types].xml"u8)
                ? "Office document" : "ZIP archive";
        }
        if (d.StartsWith("Rar!\x1A\x07"u8)) return "RAR archive";
        if (d.StartsWith(new byte[] { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C })) return "7-Zip archive";
        if (d.StartsWith(new byte[] { 0x1F, 0x8B, 0x08 })) return "GZIP archive";
        return null;
    }

    // A format whose end we know how to find is complete when that end is the file's last byte;
    // one carrying checksums is verified when every one of them matches. The rest stay at
    // "the start is valid", which is all their opening bytes can show.
    private static ContentEvidence Grade(string format, ReadOnlySpan<byte> d)
    {
        if (format == "PNG image")
            return PngChunksVerify(d) ? ContentEvidence.ChecksumVerified : ContentEvidence.FormatConsistent;
        bool complete = format switch
        {
            "JPEG image" => d.EndsWith(new byte[] { 0xFF, 0xD9 }),
            "GIF image" => d[^1] == 0x3B,
            "BMP image" => BinaryPrimitives.ReadUInt32LittleEndian(d[2..]) == d.Length,
            "WebP image" or "WAV audio" or "AVI video" => BinaryPrimitives.ReadUInt32LittleEndian(d[4..]) + 8L == d.Length,
            "HEIC image" or "M4A audio" or "QuickTime video" or "MP4 video" => BoxesTile(d),
            "PDF document" => d[Math.Max(0, d.Length - 1024)..].IndexOf("%%EOF"u8) >= 0,
            "ZIP archive" or "Office document" when d.StartsWith("PK"u8) => ZipDirectoryAtEnd(d),
            _ => false,
        };
        return complete ? ContentEvidence.StructurallyComplete : ContentEvidence.FormatConsistent;
    }

    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

    // Every chunk's CRC matches and IEND closes the file exactly at its last byte.
    private static bool PngChunksVerify(ReadOnlySpan<byte> d)
    {
        long at = PngSignature.Length;
        while (at + 12 <= d.Length)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(d[(int)at..]);
            if (at + 12 + size > d.Length) return false;
            var typeAndData = d.Slice((int)at + 4, (int)size + 4);
            if (Crc32(typeAndData) != BinaryPrimitives.ReadUInt32BigEndian(d[(int)(at + 8 + size)..])) return false;
            at += 12 + size;
            if (typeAndData[..4].SequenceEqual("IEND"u8)) return at == d.Length;
        }
        return false;
    }

    // ISO base media files are a run of boxes; when they add up to exactly the file, none is cut.
    private static bool BoxesTile(ReadOnlySpan<byte> d)
    {
        long at = 0;
        while (at + 8 <= d.Length)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(d[(int)at..]);
            if (size == 1 && at + 16 <= d.Length) size = (long)BinaryPrimitives.ReadUInt64BigEndian(d[(int)(at + 8)..]);
            else if (size == 0) size = d.Length - at;   // the last box runs to the end by definition
            if (size < 8 || size > d.Length - at) return false;
            at += size;
        }
        return at == d.Length;
    }

    // The end-of-central-directory record sits at the very end (after its own comment) and the
    // directory it names ends exactly where that record starts.
    private static bool ZipDirectoryAtEnd(ReadOnlySpan<byte> d)
    {
        for (int at = d.Length - 22; at >= Math.Max(0, d.Length - 22 - 65535); at--)
        {
            if (!d[at..].StartsWith("PK\x05\x06"u8)) continue;
            long dirSize = BinaryPrimitives.ReadUInt32LittleEndian(d[(at + 12)..]);
            long dirOffset = BinaryPrimitives.ReadUInt32LittleEndian(d[(at + 16)..]);
            int comment = BinaryPrimitives.ReadUInt16LittleEndian(d[(at + 20)..]);
            return at + 22 + comment == d.Length && dirOffset + dirSize == at;
        }
        return false;
    }

    private static readonly uint[] CrcTable = BuildCrcTable();

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            // The reflected polynomial of CRC-32 as PNG and ZIP use it.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }

    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        uint c = 0xFFFFFFFFu;
        foreach (byte b in bytes) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFFu;
    }
}
