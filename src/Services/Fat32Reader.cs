using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace TelneVia.Services;


internal sealed class Fat32Reader
{
    public enum MountFailure { Unknown, CannotRead, NotFat32, UnsupportedGeometry }
    private const byte AttrLongName = 0x0F;
    private const byte AttrVolumeId = 0x08;
    private const byte AttrDirectory = 0x10;
    private const byte DeletedMarker = 0xE5;
    private const int EntrySize = 32;

    private readonly IRawReader _reader;
    private long _fatOffset;
    private int _fatSectors;
    private byte[] _fatSectorCache;

    public bool EnumerationComplete { get; private set; }
    private long _fatSectorCacheStart = -1;

    private Fat32Reader(IRawReader reader) => _reader = reader;

    public int BytesPerSector { get; private set; }
    public int BytesPerCluster { get; private set; }
    public uint ClusterCount { get; private set; }
    public uint RootCluster { get; private set; }
    public long DataOffset { get; private set; }

    /// <summary>
    /// Data clusters are numbered from 2, so cluster 2 sits exactly at DataOffset. Callers must
    /// pass cluster &gt;= 2, or the uint subtraction wraps.
    /// </summary>
    public long ClusterToOffset(uint cluster) => DataOffset + (cluster - 2u) * BytesPerCluster;

    private const int MaxClustersWalked = 1_048_576;
    private const int MaxDepth = 32;
    private const int MaxEntriesProduced = 2_000_000;

    public static bool TryMount(IRawReader reader, out Fat32Reader fs, out MountFailure failure)
    {
        fs = null;
        failure = MountFailure.Unknown;
        if (reader == null) { failure = MountFailure.CannotRead; return false; }
        try
        {
            var boot = new byte[512];
            if (reader.Read(0, boot, boot.Length) != boot.Length) { failure = MountFailure.CannotRead; return false; }
            if (boot[510] != 0x55 || boot[511] != 0xAA) { failure = MountFailure.NotFat32; return false; }

            var f = new Fat32Reader(reader);
            f.BytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
            int sectorsPerCluster = boot[13];
            int reservedSectors = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(14));
            int fatCount = boot[16];
            ushort root16 = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(17));
            ushort fatSize16 = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(22));
            uint fatSize32 = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(36));
            uint totalSectors = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(32));

            // On FAT32 the root entry count and the 16-bit FAT size are zero and the 32-bit FAT
            // size is set. Any other mix is FAT12/16 or not a FAT volume at all.
            if (root16 != 0 || fatSize16 != 0 || fatSize32 == 0) { failure = MountFailure.NotFat32; return false; }

            // The sector size must be a power of two, so the modulo and the cluster arithmetic
            // below line up on sector boundaries.
            if (f.BytesPerSector < 256 || f.BytesPerSector > 65536 || (f.BytesPerSector & (f.BytesPerSector - 1)) != 0)
            { failure = MountFailure.UnsupportedGeometry; return false; }
            if (sectorsPerCluster == 0 || sectorsPerCluster > 128 || (sectorsPerCluster & (sectorsPerCluster - 1)) != 0)
            { failure = MountFailure.UnsupportedGeometry; return false; }
            if (reservedSectors <= 0 || fatCount <= 0 || fatCount > 4 || totalSectors == 0)
            { failure = MountFailure.UnsupportedGeometry; return false; }

            f.BytesPerCluster = f.BytesPerSector * sectorsPerCluster;
            f._fatSectors = (int)fatSize32;
            f._fatOffset = (long)reservedSectors * f.BytesPerSector;
            f.DataOffset = (reservedSectors + fatCount * fatSize32) * f.BytesPerSector;

            long dataSectors = totalSectors - (reservedSectors + fatCount * fatSize32);
            if (dataSectors <= 0) { failure = MountFailure.UnsupportedGeometry; return false; }
            // Cluster numbers start at 2, so the count includes the two reserved entries. For
            // example 1,000,000 data sectors at 8 sectors per cluster gives 125,002.
            f.ClusterCount = (uint)Math.Min(0xFFFFFFFFL, dataSectors / sectorsPerCluster + 2);

            // Each FAT entry is 4 bytes, so a 1,000-sector FAT at 512 bytes per sector holds
            // 128,000 entries. A count larger than the FAT can describe is cut down to what the
            // FAT holds.
            long fatEntries = (long)fatSize32 * f.BytesPerSector / 4;
            if (fatEntries < f.ClusterCount) f.ClusterCount = (uint)Math.Max(2, fatEntries);

            f.RootCluster = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(44));
            // The root has to be a real data cluster, or every later walk would start outside the
            // volume.
            if (f.RootCluster < 2 || f.RootCluster >= f.ClusterCount)
            { failure = MountFailure.UnsupportedGeometry; return false; }

            fs = f;
            return true;
        }
        catch { failure = MountFailure.Unknown; return false; }
    }

    public bool TryFat(uint cluster, out uint value)
    {
        value = 0;
        try
        {
            if (cluster >= ClusterCount) return false;
            long entryOffset = _fatOffset + (long)cluster * 4;
            // Stops an entry index inside ClusterCount from reading past the first FAT copy into
            // the second one or the data area.
            if (entryOffset + 4 > _fatOffset + (long)_fatSectors * BytesPerSector) return false;

            // One sector of the FAT is cached, so walking a chain in order costs one read per
            // sector rather than one per entry.
            long sectorStart = entryOffset - (entryOffset % BytesPerSector);
            if (sectorStart != _fatSectorCacheStart || _fatSectorCache == null)
            {
                byte[] sector = _fatSectorCache ?? new byte[BytesPerSector];
                if (_reader.Read(sectorStart, sector, BytesPerSector) != BytesPerSector)
                { _fatSectorCache = null; _fatSectorCacheStart = -1; return false; }
                _fatSectorCache = sector;
                _fatSectorCacheStart = sectorStart;
            }
            int off = (int)(entryOffset - sectorStart);
            // Only the low 28 bits are the cluster number. The top four are reserved and are
            // masked off before any comparison against 0x0FFFFFF8.
            value = BinaryPrimitives.ReadUInt32LittleEndian(_fatSectorCache.AsSpan(off)) & 0x0FFFFFFF;
            return true;
        }
        catch { return false; }
    }

    private uint FatOrZero(uint cluster) => TryFat(cluster, out var v) ? v : 0u;

    public IEnumerable<Fat32Entry> EnumerateAll(CancellationToken ct = default)
    {
        // Starts as true, and any cap, cancel, cycle or failed read below clears it. That way the
        // caller can tell a partial listing from a full one.
        EnumerationComplete = true;

        var queue = new Queue<(uint Cluster, string Path, int Depth)>();
        var visited = new HashSet<uint>();
        queue.Enqueue((RootCluster, "", 0));

        int produced = 0;

        while (queue.Count > 0)
        {
            var (cluster, path, depth) = queue.Dequeue();
            // Two directory entries pointing at the same cluster would otherwise loop forever or
            // list the same files twice.
            if (!visited.Add(cluster)) continue;

            foreach (var entry in EnumerateDirectory(cluster, path, ct))
            {
                if (ct.IsCancellationRequested) { EnumerationComplete = false; yield break; }
                if (++produced > MaxEntriesProduced) { EnumerationComplete = false; yield break; }

                // Directories that can be descended into are queued and not yielded. Deleted
                // directories are yielded as entries, because their clusters may already belong to
                // something else.
                if (entry.IsDirectory && !entry.IsDeleted && entry.FirstCluster >= 2 && entry.FirstCluster < ClusterCount)
                {
                    if (depth < MaxDepth)
                        queue.Enqueue((entry.FirstCluster, Join(path, entry.Name), depth + 1));
                    else
                        EnumerationComplete = false;
                }
                else
                {
                    // Everything we do not descend into, including deleted leftovers.
                    yield return entry;
                }
            }
        }
    }

    private static string Join(string parent, string name) => string.IsNullOrEmpty(parent) ? name : parent + "\\" + name;

    // Yields entries as they are found rather than collecting them into a list first.
    private IEnumerable<Fat32Entry> EnumerateDirectory(uint startCluster, string path, CancellationToken ct)
    {
        var pending = new List<byte[]>();
        uint cluster = startCluster;
        int walked = 0;
        var seenClusters = new HashSet<uint>();

        // The walked counter is a second guard, alongside seenClusters, on a damaged FAT producing
        // an endless chain.
        while (cluster >= 2 && cluster < ClusterCount && cluster < 0x0FFFFFF8 && walked++ < MaxClustersWalked)
        {
            if (ct.IsCancellationRequested) { EnumerationComplete = false; yield break; }
            if (!seenClusters.Add(cluster)) { EnumerationComplete = false; yield break; }

            var buf = new byte[BytesPerCluster];
            if (_reader.Read(ClusterToOffset(cluster), buf, BytesPerCluster) != BytesPerCluster)
            { EnumerationComplete = false; yield break; }

            int off = 0;
            while (off + EntrySize <= buf.Length)
            {
                byte[] e = buf.AsSpan(off, EntrySize).ToArray();
                byte attr = e[11];

                // A first byte of zero marks the end of the directory. No later slot and no later
                // cluster is read.
                if (e[0] == 0x00) yield break;

                if ((attr & AttrLongName) == AttrLongName)
                {
                    // A long name holds at most 20 fragments. Any beyond that are dropped, which
                    // bounds memory on garbage data.
                    if (pending.Count < 20) pending.Add(e);
                    off += EntrySize;
                    continue;
                }

                // The volume label is not a file. Any long-name fragments before it belong to
                // nothing and are discarded.
                if ((attr & AttrVolumeId) != 0) { pending.Clear(); off += EntrySize; continue; }

                var parsed = Parse(e, pending, path);
                pending.Clear();
                if (parsed != null) yield return parsed;
                off += EntrySize;
            }

            uint next = FatOrZero(cluster);
            // Zero means free, which is a broken chain. A value of 0x0FFFFFF8 or above is the
            // end-of-chain mark, and a self-reference would spin.
            if (next < 2 || next >= 0x0FFFFFF8 || next == cluster) yield break;
            cluster = next;
        }
    }

    private Fat32Entry Parse(byte[] e, List<byte[]> lfn, string parentPath)
    {
        bool deleted = e[0] == DeletedMarker;
        bool isDir = (e[11] & AttrDirectory) != 0;
        ushort hi = BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(20));
        uint firstCluster = ((uint)hi << 16) | BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(26));
        long size = BinaryPrimitives.ReadUInt32LittleEndian(e.AsSpan(28));

        // A deleted entry with a zero high word on a volume past 65536 clusters may have lost
        // the upper half of its first cluster.
        bool startClusterAmbiguous = deleted && hi == 0 && ClusterCount > 65536;

        string name = ReadLongName(lfn, e, deleted, out bool lfnComplete);
        bool hasLongName = !string.IsNullOrEmpty(name);
        bool nameIsWhole = lfnComplete;
        bool firstCharacterLost = false;
        if (string.IsNullOrEmpty(name))
        {
            // A deleted entry's first byte is the 0xE5 deletion marker rather than a
            // character, so it is shown as '?'.
            name = System.Text.Encoding.ASCII.GetString(e, 0, 11);
            string baseName = name.Substring(0, 8).TrimEnd();
            string ext = name.Substring(8).TrimEnd();
            if (deleted && baseName.Length > 0) { baseName = "?" + baseName.Substring(1); firstCharacterLost = true; }
            name = ext.Length > 0 ? baseName + "." + ext : baseName;
            nameIsWhole = !firstCharacterLost;
        }

        // The "." and ".." entries point back into the tree. A bare "?" is a deleted short name
        // with nothing left after the marker.
        if (string.IsNullOrWhiteSpace(name) || name == "?" || name == "." || name == "..") return null;

        if (firstCluster < 2 || firstCluster >= ClusterCount) return null;
        if (size < 0) return null;

        // Clusters the reported size claims for this file. For a zero-length file this is zero,
        // and from there every question asks about an empty cluster list, which is vacuously true
        // and would read as though the file were fully recoverable.
        int clusters = size == 0 ? 0 : (int)((size + BytesPerCluster - 1) / BytesPerCluster);

        // A run that would reach past the end of the volume means the entry is damaged, so no
        // answer is produced for it.
        if (clusters < 0 || (long)firstCluster + clusters > ClusterCount) return null;

        // Deleted files have had their FAT chain zeroed, so following it says nothing about their
        // layout.
        bool contiguous = !deleted && FollowsContiguously(firstCluster, clusters);

        // Survivors are judged over the clusters the reported size claims, and no more: known only
        // when every one of them could be read from the FAT, unclaimed only when all are still free.
        bool survivorsKnown = false;
        bool unclaimed = false;
        if (clusters > 0)
        {
            survivorsKnown = true;
            unclaimed = true;
            // The bound is compared as long, so firstCluster + clusters cannot wrap a uint near
            // the top of the range.
            for (uint cluster = firstCluster; cluster < (long)firstCluster + clusters; cluster++)
            {
                // An unreadable entry makes the whole answer unknown rather than counting as
                // either free or taken.
                if (!TryFat(cluster, out uint value)) { survivorsKnown = false; unclaimed = false; break; }
                if (value != 0) { unclaimed = false; break; }
            }
        }

        return new Fat32Entry(name, parentPath, deleted, isDir, size, firstCluster, clusters,
            HasLongName: hasLongName,
            NameComplete: nameIsWhole,
            FirstCharacterLost: firstCharacterLost,
            ChainFollowed: contiguous,
            ExtentFullyFree: unclaimed,
            AllocationChecked: survivorsKnown,
            Modified: ParseTimestamp(BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(24)),
                                     BinaryPrimitives.ReadUInt16LittleEndian(e.AsSpan(22))),
            StartClusterAmbiguous: startClusterAmbiguous);
    }

    // Walks the FAT to see whether a file really lies in one unbroken run.
    private bool FollowsContiguously(uint first, int clusters)
    {
        uint current = first;
        for (int n = 0; n < clusters; n++)
        {
            if (!TryFat(current, out uint entry)) return false;
            // The last claimed cluster has to end the chain. For example, a 3-cluster file at 100
            // needs 100→101, 101→102, and 102 ≥ 0x0FFFFFF8.
            if (n == clusters - 1) return entry >= 0x0FFFFFF8;
            if (entry != current + 1) return false;
            current = entry;
        }
        // Only reached when clusters is zero. Zero clusters counts as contiguous, because the loop
        // never runs.
        return clusters == 0;
    }

    private static byte ShortNameChecksum(byte[] shortEntry, byte firstByte)
    {
        byte sum = 0;
        for (int i = 0; i < 11; i++)
        {
            byte c = i == 0 ? firstByte : shortEntry[i];
            // This rotates the sum right by one bit, then adds the next byte, wrapping at 8 bits,
            // over all 11 short-name bytes.
            sum = (byte)((((sum & 1) != 0 ? 0x80 : 0) + (sum >> 1) + c) & 0xFF);
        }
        return sum;
    }

    private static bool ChecksumPlausible(byte[] shortEntry, byte stored, bool deleted)
    {
        if (!deleted) return ShortNameChecksum(shortEntry, shortEntry[0]) == stored;

        // The deletion marker overwrote the first byte, so any first byte is possible. Every stored
        // checksum matches one of them, so this cannot reject a fragment; ReadLongName checks a
        // deleted entry against the first character of the joined name instead.
        for (int b = 0; b < 256; b++)
            if (ShortNameChecksum(shortEntry, (byte)b) == stored) return true;
        return false;
    }

    private static string ReadLongName(List<byte[]> lfn, byte[] shortEntry, bool deleted, out bool whole)
    {
        string Chunk(byte[] raw)
        {
            // These are the byte offsets of the 13 UTF-16 characters in a long-name slot, split
            // across three fields around the attribute, type, checksum and cluster bytes.
            int[] offsets = { 1, 3, 5, 7, 9, 14, 16, 18, 20, 22, 24, 28, 30 };
            var sb = new StringBuilder();
            foreach (int o in offsets)
            {
                ushort ch = BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(o));
                // 0x0000 ends the name and 0xFFFF is padding after it.
                if (ch == 0x0000 || ch == 0xFFFF) break;
                sb.Append((char)ch);
            }
            return sb.ToString();
        }

        // "Whole" means the fragments account for every byte, so the name can stand as the whole
        // name rather than the tail of one. It has to be judged over the fragments that actually
        // joined, because the checksum test below can keep none of them.
        whole = false;
        if (lfn.Count == 0) return null;
        try
        {
            // A long name that does not belong to this entry is worse than none at all, so the
            // checksum decides which fragments are kept.
            lfn = lfn.FindAll(x => ChecksumPlausible(shortEntry, x[13], deleted));
            if (lfn.Count == 0) return null;

            byte firstChecksum = lfn[0][13];
            // Fragments that pass the checksum but disagree with each other cannot be one name.
            if (lfn.Exists(x => x[13] != firstChecksum)) return null;

            // A fragment carries its sequence number, OR-ed with 0x40 on the last one, so the
            // fragments are ordered by the number with that flag masked off.
            bool validSequence = true;
            var seen = new HashSet<int>();
            foreach (var raw in lfn)
            {
                int seq = raw[0] & 0x3F;
                // 0xE5 in byte 0 here is not a name character, it is the marker that says the entry it
                // heads was deleted, so the sequence number cannot be read from it.
                if (raw[0] == DeletedMarker || seq <= 0 || seq > 20 || !seen.Add(seq)) { validSequence = false; break; }
            }

            var b = new StringBuilder();
            if (validSequence)
            {
                var bySequence = new SortedDictionary<int, string>();
                foreach (var raw in lfn) bySequence[raw[0] & 0x3F] = Chunk(raw);
                foreach (var part in bySequence) b.Append(part.Value);
            }
            else
            {
                // Without trustworthy numbers, fall back to where the fragments sit, in reverse
                // order, which is the order they are stored in.
                for (int i = lfn.Count - 1; i >= 0; i--) b.Append(Chunk(lfn[i]));
            }

            string n = b.ToString();
            if (string.IsNullOrWhiteSpace(n)) return null;
            if (deleted)
            {
                // The short alias starts with the name's first character in upper case, leading
                // dots and spaces dropped, so that stands in for the lost first byte.
                string lead = n.TrimStart('.', ' ');
                if (lead.Length == 0) return null;
                // A character a short name cannot hold became '_'; a non-ASCII one became a code
                // page byte that cannot be known here, so that name is not checked.
                char c0 = char.ToUpperInvariant(lead[0]);
                if ("+,;=[]".IndexOf(c0) >= 0) c0 = '_';
                if (c0 < 0x80 && ShortNameChecksum(shortEntry, (byte)c0) != firstChecksum) return null;
            }
            string first = Chunk(lfn[0]);
            // A complete set covers sequence 1 and has no duplicates. The fallback ordering is
            // taken as complete.
            bool complete = !validSequence || (seen.Count == lfn.Count && seen.Contains(1));
            // The first fragment after filtering must be shorter than 13 characters, meaning its
            // terminator or padding was seen.
            whole = complete && first.Length < 13;

            return n;
        }
        catch { return null; }
    }

    private static DateTime? ParseTimestamp(ushort date, ushort time)
    {
        try
        {
            // Years count from 1980 in 7 bits, giving 1980 to 2107. Seconds are stored halved, so
            // a stored 29 reads as 58.
            int year = 1980 + ((date >> 9) & 0x7F);
            int month = (date >> 5) & 0x0F;
            int day = date & 0x1F;
            int hour = (time >> 11) & 0x1F;
            int minute = (time >> 5) & 0x3F;
            int second = (time & 0x1F) * 2;
            if (month < 1 || month > 12 || day < 1 || day > 31 || hour > 23 || minute > 59 || second > 59)
                return null;
            // Any day the month does not have, such as February 30, throws here, and that turns
            // into null.
            return new DateTime(year, month, day, hour, minute, second);
        }
        catch { return null; }
    }
    public static string Explain(MountFailure f) => f switch
    {
        MountFailure.CannotRead => "We couldn't read the start of this drive, so we can't tell what's on it.",
        MountFailure.NotFat32 => "This drive isn't formatted as FAT32, so this scan doesn't apply to it.",
        MountFailure.UnsupportedGeometry => "This drive's FAT32 layout isn't one we can read safely, so we stopped rather than guess at it.",
        _ => "We couldn't read this drive, and we can't tell you why.",
    };
}
