using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace TelneVia.Services;

/// <summary>
/// A deliberately small, read-only reader for exFAT — the format memory
/// cards are usually formatted in.
///
/// It walks the directory tree and reports every file entry, including
/// entries whose in-use bit is clear (deleted), so that a deleted file whose
/// clusters are still free can be recognised.
///
/// Scope, stated plainly:
///   • READ-ONLY. There is no write path in this class, full stop.
///   • exFAT only. When we can't find an exFAT boot record we say so rather
///     than guessing.
///   • FAT chains are not followed — for a contiguous file we know its one
///     cluster run, and that is all that's needed to test a deleted entry's
///     data.
/// </summary>
internal sealed class ExFatReader
{
    private const byte TypeMask = 0x7F;
    private const byte InUseBit = 0x80;
    private const byte TypeBitmap = 0x01;
    private const byte TypeFile = 0x05;
    private const byte TypeStreamExt = 0x40;
    private const byte TypeFileName = 0x41;
    private const int EntrySize = 32;
    private const int MaxDirectoryDepth = 32;
    private const int MaxEntriesScanned = 4_000_000;
    private const int MaxClustersPerDirectory = 4096;

    /// <summary>
    /// This starts true and is cleared whenever a walk stops short or cannot confirm the end of a
    /// directory.
    /// </summary>
    public bool EnumerationComplete { get; private set; } = true;
    public enum MountFailure
    {
        /// <summary>We couldn't say why (permissions, hardware, a bug).</summary>
        Unknown,
        /// <summary>The boot sector could not be read from the disk at all.</summary>
        CannotRead,
        /// <summary>The disk isn't exFAT.</summary>
        NotExFat,
        /// <summary>It is exFAT, but the size figures are ones we refuse to work with.</summary>
        UnsupportedGeometry,
        /// <summary>We know where the space map is, but could not read it.</summary>
        BitmapMissing,
    }

    private readonly IRawReader _reader;

    public int BytesPerSector { get; private set; }
    public int BytesPerCluster { get; private set; }
    public uint ClusterCount { get; private set; }
    public uint RootCluster { get; private set; }
    public long ClusterHeapOffset { get; private set; }

    /// <summary>Byte offset on the volume for a data cluster number.</summary>
    public long ClusterToOffset(uint cluster) =>
        ClusterHeapOffset + (cluster - 2u) * BytesPerCluster;

    /// <summary>
    /// Instances come only from TryMount, so the geometry properties are always set once a caller
    /// has one.
    /// </summary>
    private ExFatReader(IRawReader reader) { _reader = reader; }

    // -------------------------------------------------------------- mounting

    /// <summary>
    /// Tries to read a volume as exFAT. Returns false if the boot sector
    /// isn't recognisably exFAT — including if a read fails — and reports
    /// the reason in <paramref name="failure"/>.
    /// </summary>
    public static bool TryMount(IRawReader reader, out ExFatReader? fs,
                                out MountFailure failure)
    {
        fs = null;
        failure = MountFailure.Unknown;
        // A null reader is reported as unreadable rather than thrown.
        if (reader is null) { failure = MountFailure.CannotRead; return false; }

        try
        {
            // The boot sector is at least one full physical sector, and we
            // need 512 bytes to look at the fields we need.
            var sector = new byte[reader.BytesPerSector];
            // A short read of the boot sector is treated as unreadable.
            if (reader.Read(0, sector, sector.Length) != sector.Length)
            {
                failure = MountFailure.CannotRead;
                return false;
            }

            // "EXFAT   " at bytes 3..11 — eight bytes, space padded.
            if (Encoding.ASCII.GetString(sector, 3, 8) != "EXFAT   ")
            { failure = MountFailure.NotExFat; return false; }

            // Boot sector signature.
            if (sector[510] != 0x55 || sector[511] != 0xAA)
            { failure = MountFailure.NotExFat; return false; }

            // Bytes 11..64 of a genuine exFAT boot sector MUST be zero.
            for (int i = 11; i < 64; i++)
                if (sector[i] != 0) { failure = MountFailure.NotExFat; return false; }

            // Bytes-per-sector shift and sectors-per-cluster shift.
            int bytesPerSectorShift = sector[108];
            int sectorsPerClusterShift = sector[109];
            // Sector shifts 9..12 allow 512 to 4096 bytes per sector. The cluster shift is capped
            // at 25.
            if (bytesPerSectorShift is < 9 or > 12 || sectorsPerClusterShift > 25)
            { failure = MountFailure.UnsupportedGeometry; return false; }

            var candidate = new ExFatReader(reader)
            {
                BytesPerSector = 1 << bytesPerSectorShift,
                ClusterCount = BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(92)),
                RootCluster  = BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(96)),
            };
            // With shifts of 9 and 3 this gives 512 * 8 = 4096 bytes per cluster.
            candidate.BytesPerCluster = candidate.BytesPerSector * (1 << sectorsPerClusterShift);

            // ClusterHeapOffset is stored in sectors, so scale it before
            // using it as a byte offset.
            uint heapSector = BinaryPrimitives.ReadUInt32LittleEndian(sector.AsSpan(88));
            // uint times int is computed as long in C#, so a large sector number does not wrap.
            candidate.ClusterHeapOffset = heapSector * candidate.BytesPerSector;

            // Sanity-check before trusting any of it.
            if (candidate.BytesPerCluster <= 0 || candidate.ClusterCount == 0
                || candidate.RootCluster < 2 || candidate.RootCluster >= candidate.ClusterCount + 2
                || candidate.ClusterHeapOffset <= 0
                || candidate.ClusterHeapOffset >= reader.LengthBytes)
            { failure = MountFailure.UnsupportedGeometry; return false; }

            // Read the allocation bitmap — without it we cannot safely call
            // a single cluster of any candidate file "free".
            if (!candidate.LoadBitmap())
            { failure = MountFailure.BitmapMissing; return false; }

            // fs is set only after every check and the bitmap load have passed.
            fs = candidate;
            return true;
        }
        catch { failure = MountFailure.Unknown; return false; }
    }

    /// <summary>
    /// Reads the allocation bitmap from the root directory.
    /// </summary>
    private bool LoadBitmap()
    {
        try
        {
            foreach (var (e, _) in RawEntries(RootCluster, -1, report: false, CancellationToken.None))
            {
                byte type = (byte)(e[0] & TypeMask);
                bool inUse = (e[0] & InUseBit) != 0;
                if (type == TypeBitmap && inUse)
                {
                    uint firstCluster = BinaryPrimitives.ReadUInt32LittleEndian(e.AsSpan(20));
                    ulong size = BinaryPrimitives.ReadUInt64LittleEndian(e.AsSpan(24));
                    // One bit per cluster, rounded up to whole bytes. 100 clusters need 13 bytes.
                    long needed = ((long)ClusterCount + 7) / 8;

                    // The recorded size may be rounded up, so allow up to
                    // one cluster beyond what the cluster count needs.
                    if (firstCluster < 2 || firstCluster >= ClusterCount + 2)
                        return false;
                    if (size == 0 || size > (ulong)(needed + BytesPerCluster))
                        return false;

                    int readLen = (int)(Math.Min((long)size, needed));
                    // The read length is rounded up to whole sectors. 1000 bytes with 512-byte
                    // sectors reads 1024.
                    int padded = ((readLen + BytesPerSector - 1) / BytesPerSector) * BytesPerSector;
                    var bits = new byte[padded];
                    if (_reader.Read(ClusterToOffset(firstCluster), bits, padded) != padded)
                        return false;
                    _bitmap = bits;
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// This stays empty until LoadBitmap succeeds. Until then every cluster reads as in use.
    /// </summary>
    private byte[] _bitmap = [];

    /// <summary>True if the given cluster is free according to the map.</summary>
    public bool IsClusterFree(uint cluster)
    {
        // Clusters outside the heap are never reported as free.
        if (cluster < 2 || cluster >= ClusterCount + 2) return false;
        long i = cluster - 2;
        long byteIdx = i / 8;
        // A bitmap that is empty or shorter than expected reports the cluster as not free.
        if (byteIdx >= _bitmap.Length) return false;
        // Cluster n maps to bit (n-2)%8 of byte (n-2)/8. Cluster 13 is bit 3 of byte 1. A clear
        // bit means the cluster is free.
        return (_bitmap[byteIdx] & (1 << (int)(i % 8))) == 0;
    }

    // ------------------------------------------------------------ enumerate

    /// <summary>
    /// Walks every directory on the volume and yields one entry per file,
    /// including ones whose in-use bit is clear (deleted).
    /// </summary>
    public IEnumerable<ExFatEntry> EnumerateAll(CancellationToken ct = default)
    {
        // Walk is lazy, so this flag is final only after the returned sequence has been fully
        // enumerated.
        EnumerationComplete = true;
        return Walk(RootCluster, knownClusters: -1, "", depth: 0, ct);
    }

    private IEnumerable<ExFatEntry> Walk(
        uint dirCluster, int knownClusters, string path, int depth,
        CancellationToken ct)
    {
        // A cycle in the directory chain (deliberately corrupt, or just
        // pathological) would otherwise recurse until the stack blows.
        if (depth > MaxDirectoryDepth) { EnumerationComplete = false; yield break; }

        // Subdirectories are walked after this directory's own entries.
        var pendingDirs = new List<(uint cluster, int knownClusters, string name)>();

        byte[]? curFile = null;
        byte[]? curStream = null;
        var nameParts = new List<byte[]>();
        int expectedSecondary = 0;
        int setStart = -1;

        foreach (var (e, entryIndex) in RawEntries(dirCluster, knownClusters, report: true, ct))
        {
            // Stopping early through cancellation leaves the listing marked incomplete.
            if (ct.IsCancellationRequested) { EnumerationComplete = false; yield break; }

            byte firstByte = e[0];
            // A 0x00 type byte ends the directory. No entries after it are read.
            if (firstByte == 0x00) break;         // end of directory

            byte type = (byte)(firstByte & TypeMask);
            if (type == TypeFile)
            {
                curFile = e;
                curStream = null;
                nameParts.Clear();
                // Byte 1 of the file entry is the number of secondary entries that belong to this
                // set.
                expectedSecondary = e[1];
                setStart = entryIndex;
            }
            else if (curFile is not null)
            {
                if (type == TypeStreamExt) curStream = e;
                else if (type == TypeFileName)
                {
                    // Bytes 2..31 of a name entry hold 15 UTF-16 characters. The leading type and
                    // flag bytes are dropped.
                    nameParts.Add(e[2..]);
                    // The secondary count in the file entry includes the stream extension entry,
                    // so the name entries number one fewer. A count of 3 means one stream entry
                    // and two name entries.
                    if (curStream is not null && nameParts.Count >= expectedSecondary - 1)
                    {
                        var built = BuildEntry(curFile, curStream, nameParts,
                                               setStart, path, dirCluster, knownClusters, ct);
                        if (built is not null)
                        {
                            // Only live directories with an in-range first cluster are queued for
                            // descent. The contents of deleted directories are never walked.
                            if (built.IsDirectory && !built.IsDeleted
                                && built.FirstCluster >= 2
                                && built.FirstCluster < ClusterCount + 2u)
                                pendingDirs.Add((built.FirstCluster,
                                    // Never hand a directory a count of 0,
                                    // which would read as an unknown length.
                                    built.ContiguousByFormat ? Math.Max(1, built.ClusterCount) : -1,
                                    Combine(path, built.Name)));
                            yield return built;
                        }
                        // The set is finished once it has been built. Stream or name entries that
                        // arrive without a preceding file entry are ignored.
                        curFile = null; curStream = null;
                        nameParts.Clear(); setStart = -1;
                    }
                }
            }
        }

        foreach (var (c, k, n) in pendingDirs)
            foreach (var child in Walk(c, k, n, depth + 1, ct))
                yield return child;
    }

    private ExFatEntry? BuildEntry(byte[] file, byte[] stream,
        List<byte[]> nameParts, int setStart, string path,
        uint dirCluster, int dirKnownClusters, CancellationToken ct)
    {
        try
        {
            // A clear in-use bit means the entry is deleted.
            bool deleted = (file[0] & InUseBit) == 0;
            // Attribute bit 0x10 marks a directory.
            bool isDir = (BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(4)) & 0x0010) != 0;

            byte nameLen = stream[3];
            ushort nameHash = BinaryPrimitives.ReadUInt16LittleEndian(stream.AsSpan(4));
            uint firstCluster = BinaryPrimitives.ReadUInt32LittleEndian(stream.AsSpan(20));
            ulong validLength = BinaryPrimitives.ReadUInt64LittleEndian(stream.AsSpan(8));
            ulong dataLength = BinaryPrimitives.ReadUInt64LittleEndian(stream.AsSpan(24));

            // Bit 1 of the stream flags is NoFatChain, meaning the data occupies one contiguous
            // run.
            bool noFatChain = (stream[1] & 0x02) != 0;

            var sb = new StringBuilder();
            foreach (var part in nameParts) sb.Append(Encoding.Unicode.GetString(part));
            string name = sb.ToString();

            // The name length counts characters. Trimming to it drops the padding at the end of
            // the last 15-character name entry.
            if (nameLen > 0 && nameLen <= name.Length) name = name[..nameLen];
            int nul = name.IndexOf('\0');
            if (nul >= 0) name = name[..nul];
            if (name.Length == 0) return null;

            // Bound the figures before anything computes with them.
            if (firstCluster < 2 || firstCluster >= ClusterCount + 2u) return null;
            // This guard keeps the cast to long from going negative.
            if (dataLength > (ulong)long.MaxValue) return null;
            long length = (long)dataLength;
            // The data must fit between its first cluster and the end of the heap. Otherwise the
            // cluster loop below would run off the volume.
            long clusterBytes = (long)(ClusterCount + 2u - firstCluster) * BytesPerCluster;
            if (length > clusterBytes) return null;

            if (validLength > dataLength) return null;
            // For a file, bytes beyond the valid length hold no written data, so only the valid
            // part is counted.
            if (!isDir && validLength < dataLength) length = (long)validLength;

            // This rounds up to whole clusters. With 5000 bytes and 4096-byte clusters the result
            // is 2.
            int clusters = length == 0 ? 0 : (int)((length + BytesPerCluster - 1) / BytesPerCluster);
            bool knownContiguous = clusters > 0 && noFatChain;

            // A NoFatChain entry's run only counts as untouched if the bitmap
            // shows every one of its clusters free; the flag alone says
            // nothing about what has been written there since.
            bool extentFullyFree = knownContiguous;
            if (knownContiguous)
                for (uint c = firstCluster; c < firstCluster + clusters; c++)
                    if (!IsClusterFree(c)) { extentFullyFree = false; break; }

            // The set is one file entry, one stream entry and the name entries.
            bool checksumOk = VerifyChecksum(dirCluster, dirKnownClusters,
                                             setStart, 2 + nameParts.Count, file);

            return new ExFatEntry(
                name,
                path,
                deleted,
                isDir,
                length,
                firstCluster,
                clusters,
                noFatChain,
                checksumOk,
                NameHash(name) == nameHash,
                extentFullyFree,
                knownContiguous,
                ParseTimestamp(BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(12))),
                !isDir && length == 0 && checksumOk);
        }
        catch { return null; }
    }

    // ----------------------------------------------------------- timestamps

    /// <summary>
    /// Decodes an exFAT directory-entry timestamp. Two-second resolution,
    /// day 1–31, month 1–12, year since 1980. Returns null for an unset value
    /// and for anything that does not name a real calendar moment.
    /// </summary>
    internal static DateTime? ParseTimestamp(uint packed)
    {
        // Zero means the timestamp was never set.
        if (packed == 0) return null;
        // Seconds are stored halved, so 0..29 becomes 0..58.
        int second = (int)((packed >> 0) & 0x1F) * 2;
        int minute = (int)((packed >> 5) & 0x3F);
        int hour = (int)((packed >> 11) & 0x1F);
        int day = (int)((packed >> 16) & 0x1F);
        int month = (int)((packed >> 21) & 0x0F);
        // The 7-bit year field covers 1980 through 2107.
        int year = 1980 + (int)((packed >> 25) & 0x7F);

        if (month is < 1 or > 12 || day < 1 || hour > 23 || minute > 59 || second > 58)
            return null;
        // This rejects dates like 30 February. DaysInMonth accounts for leap years.
        if (day > DateTime.DaysInMonth(year, month)) return null;

        try { return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified); }
        catch { return null; }
    }

    // -------------------------------------------------------------- helpers

    /// <summary>
    /// Recomputes and compares the EntrySetChecksum — the algorithm is fixed
    /// by the exFAT specification and skips the two checksum bytes
    /// themselves. A mismatch means the set is mid-edit or corrupt.
    ///
    /// The rotation is applied to a single accumulator over the whole set,
    /// which is NOT the same as checksumming each entry separately and
    /// adding the results.
    ///
    /// Sums only the entries covering `entryCount` starting at `setStart`.
    /// </summary>
    private bool VerifyChecksum(
        uint dirCluster, int dirKnownClusters,
        int setStart, int entryCount, byte[] file)
    {
        try
        {
            if (setStart < 0) return false;
            ushort stored = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(2));

            ushort checksum = 0;
            int gathered = 0;
            foreach (var (e, idx) in RawEntries(dirCluster, dirKnownClusters, report: false,
                                                CancellationToken.None))
            {
                if (idx < setStart) continue;
                if (gathered >= entryCount) break;

                for (int i = 0; i < EntrySize; i++)
                {
                    // Bytes 2 and 3 of the first entry hold the stored checksum itself, so they
                    // are left out of the sum.
                    if (gathered == 0 && (i == 2 || i == 3)) continue;
                    // Byte 0 is summed with the in-use bit forced on, so a deleted set still
                    // matches the checksum it was given while it was live.
                    byte b = i == 0 ? (byte)(e[0] | InUseBit) : e[i];
                    unchecked
                    {
                        // Rotates the 16-bit sum right by one bit and then adds the byte. For
                        // example, a sum of 0x0003 rotates to 0x8001 before the byte is added.
                        checksum = (ushort)(((checksum & 1) != 0 ? 0x8000 : 0) + (checksum >> 1) + b);
                    }
                }
                gathered++;
            }

            return gathered == entryCount && checksum == stored;
        }
        catch { return false; }
    }

    /// <summary>exFAT NameHash — computed over the up-cased UTF-16 name.</summary>
    public static ushort NameHash(string name)
    {
        // Invariant upper-casing stands in for the exFAT up-case table.
        var bytes = Encoding.Unicode.GetBytes(name.ToUpperInvariant());
        // This uses the same rotate-and-add as the entry checksum, run over the UTF-16LE bytes.
        ushort hash = 0;
        foreach (byte b in bytes)
        {
            unchecked
            {
                hash = (ushort)(((hash & 1) != 0 ? 0x8000 : 0) + (hash >> 1) + b);
            }
        }
        return hash;
    }

    /// <summary>
    /// Yields the 32-byte directory entries of a cluster chain, together
    /// with their zero-based index in the directory. Stops at 0x00 (end
    /// marker) or the end of the chain, and bounds itself against both the
    /// filesystem's own size and a hard ceiling so a corrupt or cyclic chain
    /// cannot hang the caller.
    /// </summary>
    private IEnumerable<(byte[] Entry, int Index)> RawEntries(
        uint dirCluster, int knownClusters, bool report, CancellationToken ct)
    {
        if (dirCluster < 2 || dirCluster >= ClusterCount + 2u)
        {
            if (report) EnumerationComplete = false;
            yield break;
        }

        byte[] buf = new byte[BytesPerCluster];
        int index = 0;
        int scanned = 0;
        bool sawEndMarker = false;
        // A NoFatChain directory is exactly its own length. Walking past it
        // re-reads whatever cluster happens to follow.
        int clusterCap = knownClusters > 0
            ? Math.Min(knownClusters, MaxClustersPerDirectory)
            : MaxClustersPerDirectory;

        // The cap bounds the loop even when a directory never shows an end marker.
        for (int step = 0; step < clusterCap; step++)
        {
            if (ct.IsCancellationRequested) { if (report) EnumerationComplete = false; yield break; }

            // Clusters are taken as consecutive from the start cluster. The FAT is not consulted.
            uint current = (uint)(dirCluster + (long)step);
            if (current >= ClusterCount + 2u) { if (report) EnumerationComplete = false; yield break; }

            long offset = ClusterToOffset(current);
            // A cluster that would extend past the device length ends the walk.
            if (offset < 0 || offset + BytesPerCluster > _reader.LengthBytes)
            { if (report) EnumerationComplete = false; yield break; }

            int got = _reader.Read(offset, buf, BytesPerCluster);
            if (got != BytesPerCluster) { if (report) EnumerationComplete = false; yield break; }

            for (int i = 0; i + EntrySize <= BytesPerCluster; i += EntrySize)
            {
                // This ceiling counts entries across the whole call, not per cluster.
                if (++scanned > MaxEntriesScanned)
                { if (report) EnumerationComplete = false; yield break; }
                var e = new byte[EntrySize];
                Array.Copy(buf, i, e, 0, EntrySize);
                // Each entry is copied out because buf is reused for the next cluster.
                if (e[0] == 0x00) { sawEndMarker = true; yield break; }
                yield return (e, index++);
            }

            // A chained directory's next cluster comes from the FAT, which
            // we deliberately don't read — so a chain we can't confirm we've
            // reached the end of is reported as incomplete rather than
            // silently truncated.
            if (knownClusters <= 0 && dirCluster != RootCluster) break;
        }

        // Running out of clusters without ever finding the 0x00 end marker
        // is reported as an incomplete listing.
        if (report && !sawEndMarker && knownClusters <= 0) EnumerationComplete = false;
        // A directory longer than the cap has had only part of it read.
        if (report && knownClusters > MaxClustersPerDirectory) EnumerationComplete = false;
    }

    /// <summary>
    /// Joins a directory path and a name with a backslash.
    /// </summary>
    private static string Combine(string path, string name)
        => string.IsNullOrEmpty(path) ? name : path + @"\" + name;

    /// <summary>
    /// The messages are worded for players, not for people who know filing systems.
    /// </summary>
    public static string Explain(MountFailure f) => f switch
    {
        MountFailure.CannotRead =>
            "We couldn't read this drive well enough to look at its filing system.",
        MountFailure.NotExFat =>
            "This drive isn't formatted the way memory cards usually are, so " +
            "this scan doesn't apply to it.",
        MountFailure.UnsupportedGeometry =>
            "This drive's filing system reports a layout we don't recognise, " +
            "so we stopped rather than guess at it.",
        MountFailure.BitmapMissing =>
            "We couldn't read the map of which space is in use, and without " +
            "it we can't tell a deleted file from one that's still in use.",
        _ => "We couldn't read this drive's filing system, and we can't tell " +
             "you why.",
    };
}
