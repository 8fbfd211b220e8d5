using System.Buffers.Binary;
using System.Text;

namespace TelneVia.Services;

/// <summary>
/// Reads the metadata table (MFT) of an NTFS volume directly, so we can find
/// entries that Windows no longer shows - things that have been deleted but
/// whose data has not been reused yet.
///
/// This only ever reads. It opens the volume read-only and pulls out the table's
/// own record plus a free-space map, walks the record table, and parses file
/// names. It never writes.
/// </summary>
internal sealed class NtfsReader
{
    // Attribute types we care about.
    private const uint AttrStandardInfo = 0x10;
    private const uint AttrAttributeList = 0x20;
    private const uint AttrFileName = 0x30;
    private const uint AttrData = 0x80;
    private const uint AttrEnd = 0xFFFFFFFF;

    // FILE record header values.
    private const uint FileMagic = 0x454C4946; // "FILE"
    private const ushort FlagInUse = 0x0001;
    private const ushort FlagDirectory = 0x0002;

    // Record numbers of the metadata files.
    private const int RecordMft = 0;
    private const int RecordRootDir = 5;  // the volume's root directory
    private const int RecordBitmap = 6;

    // How much of the table we will walk in one go. We cap it so a damaged boot
    // sector cannot send us into the weeds.
    private const int MaxRecordsScanned = 8_000_000;

    private readonly IRawReader _reader;

    private int _bytesPerSector;
    private int _bytesPerCluster;
    private int _bytesPerRecord;
    private long _totalClusters;
    private long _mftLcn;

    // Cluster allocation bitmap ($Bitmap). Bit set = allocated, bit clear = free.
    // Used only to tell you whether a deleted file's space has been reused - it is
    // never consulted to decide which record is which.
    private byte[] _bitmap = [];

    // The table's own data runs, from its $DATA attribute.
    private List<(long lcn, long clusters)> _mftRuns = [];

    /// <summary>
    /// Whether <see cref="EnumerateAll"/> reached the end of the table. A cap or
    /// cancellation leaves this false so we never treat "not found" as
    /// "does not exist".
    /// </summary>
    public bool EnumerationComplete { get; private set; }
    public long RecordsWalked { get; private set; }

    /// <summary>Roughly how many file records this volume's table holds in total, so the window can
    /// show how far along a scan is. Computed from the table's own size and capped at the
    /// 8,000,000 records a scan covers; 0 when the table could not be read.</summary>
    public long EstimatedRecords
    {
        get
        {
            long total = 0;
            // For example, runs totalling 25,600 clusters of 4096 bytes with 1024-byte records
            // give 102,400 records.
            foreach (var (_, clusters) in _mftRuns) total += clusters * _bytesPerCluster / _bytesPerRecord;
            return Math.Min(total, MaxRecordsScanned);
        }
    }

    private NtfsReader(IRawReader reader) => _reader = reader;

    public int BytesPerSector => _bytesPerSector;
    public int BytesPerCluster => _bytesPerCluster;
    public int BytesPerRecord => _bytesPerRecord;
    public long TotalClusters => _totalClusters;
    public long MftLcn => _mftLcn;

    /// <summary>A cluster number -> a byte offset on the drive. Clusters are what NTFS
    /// uses to say where a file's data lives.</summary>
    public long ClusterToOffset(uint cluster) => cluster * _bytesPerCluster;

    /// <summary>
    /// Tries to read the volume's NTFS layout. Returns false - and says why - if the
    /// drive is not NTFS, the layout looks wrong, or the table cannot be read, so
    /// the caller can say so plainly instead of guessing.
    /// </summary>
    public static bool TryMount(IRawReader reader, out NtfsReader? fs, out MountFailure failure)
    {
        fs = null;
        failure = MountFailure.Unknown;
        if (reader is null) { failure = MountFailure.CannotRead; return false; }

        try
        {
            // ---- Boot sector ---------------------------------------------
            var boot = new byte[512];
            // Only the first 512 bytes are read, and a short read counts as unreadable.
            if (reader.Read(0, boot, boot.Length) != boot.Length) { failure = MountFailure.CannotRead; return false; }

            // An NTFS boot sector carries the OEM id "NTFS    " at offset 3 (8 bytes, space-padded).
            if (Encoding.ASCII.GetString(boot, 3, 8) != "NTFS    ") { failure = MountFailure.NotNtfs; return false; }

            var volume = new NtfsReader(reader);
            volume._bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
            var sectorsPerCluster = boot[13];
            // x & (x - 1) is zero only for a power of two. For example, 512 & 511 = 0, while 384 &
            // 383 is not.
            if (volume._bytesPerSector < 256 || volume._bytesPerSector > 65536 || (volume._bytesPerSector & (volume._bytesPerSector - 1)) != 0)
            { failure = MountFailure.UnsupportedGeometry; return false; }
            // The sectors-per-cluster byte must be a power of two from 1 to 128.
            if (sectorsPerCluster == 0 || sectorsPerCluster > 128 || (sectorsPerCluster & (sectorsPerCluster - 1)) != 0)
            { failure = MountFailure.UnsupportedGeometry; return false; }

            volume._bytesPerCluster = volume._bytesPerSector * sectorsPerCluster;
            // Offset 40 of the boot sector is the total sector count.
            long totalSectors = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(40));
            if (totalSectors <= 0) { failure = MountFailure.UnsupportedGeometry; return false; }
            // For example, 1,000,000 sectors at 8 sectors per cluster gives 125,000 clusters.
            volume._totalClusters = totalSectors / sectorsPerCluster;

            // Offset 48 is the cluster where the table starts. It must lie inside the volume.
            volume._mftLcn = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(48));
            if (volume._mftLcn <= 0 || volume._mftLcn >= volume._totalClusters)
            { failure = MountFailure.UnsupportedGeometry; return false; }

            // Clusters per file record: the value is signed, and a negative value
            // means a power of two given as a size in bytes rather than clusters.
            sbyte cfp = (sbyte)boot[64];
            // A negative value is a byte size given as a power of two. For example, a stored byte
            // of 0xF6 reads as -10, which gives 1 << 10 = 1024 bytes per record. A positive value
            // counts clusters, so 1 with 4096-byte clusters gives 4096 bytes.
            volume._bytesPerRecord = cfp >= 0 ? cfp * volume._bytesPerCluster : 1 << (-cfp);
            // A record must be a whole number of sectors, because fixups work per sector, and no
            // more than 1 MB.
            if (volume._bytesPerRecord < volume._bytesPerSector || volume._bytesPerRecord > 1024 * 1024 ||
                volume._bytesPerRecord % volume._bytesPerSector != 0)
            { failure = MountFailure.UnsupportedGeometry; return false; }

            // ---- The table itself (record 0 = $MFT) -----------------------
            if (!volume.LoadMftRuns()) { failure = MountFailure.MftUnreadable; return false; }

            // ---- The free-space map (record 6 = $Bitmap) ------------------
            // Best effort: without it, reuse simply cannot be judged.
            volume.LoadBitmap();

            fs = volume;
            return true;
        }
        catch
        {
            // Any exception while mounting ends up here. fs stays null, so a half-built reader is
            // never handed out.
            failure = MountFailure.Unknown;
            return false;
        }
    }

    private bool LoadMftRuns()
    {
        var raw = new byte[_bytesPerRecord];
        // Record 0 sits at the very start of the table, so its offset is the table's first cluster
        // times the cluster size.
        if (_reader.Read(_mftLcn * _bytesPerCluster, raw, _bytesPerRecord) != _bytesPerRecord) return false;
        if (!ApplyFixups(raw)) return false;

        var data = FindAttribute(raw, AttrData);
        if (data.Length == 0) return false;

        // If the run list does not end cleanly in this record, part of it is
        // elsewhere - and a table we have only half read must not be called a
        // complete picture of what was deleted.
        _mftRuns = DecodeRuns(data, out bool complete);
        // An empty or unterminated run list fails the mount instead of giving a partial walk.
        if (_mftRuns.Count == 0 || !complete) return false;
        return true;
    }

    private void LoadBitmap()
    {
        try
        {
            // ReadRecord follows _mftRuns, so this only works after LoadMftRuns has succeeded.
            // TryMount calls them in that order.
            var rec = ReadRecord(RecordBitmap);
            if (rec is null || !ApplyFixups(rec)) return;
            var data = FindAttribute(rec, AttrData);
            // Byte 8 of an attribute header is the non-resident flag, and this bitmap is read only
            // from disk runs.
            if (data.Length == 0 || data[8] == 0) return;       // must be non-resident

            var runs = DecodeRuns(data);
            // Offset 48 of a non-resident header is the data size in bytes.
            long dataSize = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(48));
            // At most 256 MB is accepted. A map that size, at one bit per cluster, already covers
            // over two billion clusters.
            if (dataSize <= 0 || dataSize > 256L * 1024 * 1024) return;
            var bitmap = new byte[dataSize];
            long filled = 0;
            foreach (var (lcn, clusters) in runs)
            {
                if (filled >= dataSize) break;
                long want = Math.Min(clusters * _bytesPerCluster, dataSize - filled);
                // The read length is rounded up to a whole number of sectors, but only want bytes
                // are copied. For example, 1000 wanted on 512-byte sectors reads 1024.
                int aligned = (int)Align(want, _bytesPerSector);
                var buf = new byte[aligned];
                if (_reader.Read(lcn * _bytesPerCluster, buf, aligned) != aligned) return;
                Array.Copy(buf, 0, bitmap, filled, want);
                filled += want;
            }
            // The bitmap is kept only if every byte was filled. A partial map would report unread
            // clusters as free.
            if (filled == dataSize) _bitmap = bitmap;
        }
        catch { /* no bitmap - scanning without reuse field */ }
    }

    /// <summary>
    /// True if the cluster is free according to $Bitmap. False also when we could not
    /// read the bitmap, so a deleted file's space is never presented as safe to
    /// restore when we do not actually know.
    /// </summary>
    public bool IsClusterFree(long cluster)
    {
        // With no bitmap or a negative cluster the answer is "not free". An unknown state is never
        // reported as free.
        if (_bitmap.Length == 0 || cluster < 0) return false;
        long byteIndex = cluster / 8;
        if (byteIndex >= _bitmap.Length) return false;
        // Bit n of each byte maps to cluster byte * 8 + n. For example, cluster 10 is byte 1, bit
        // 2.
        return (_bitmap[byteIndex] & (1 << (int)(cluster % 8))) == 0;
    }

    public bool HasBitmap => _bitmap.Length != 0;

    /// <summary>
    /// Walks the table and yields every base record that has a usable, readable
    /// name. Entries flagged as being directories are included; the caller filters.
    /// </summary>
    public IEnumerable<NtfsEntry> EnumerateAll(CancellationToken ct = default)
    {
        long totalRecords = 0;
        bool anyPartialRun = false;
        foreach (var (_, clusters) in _mftRuns)
        {
            // The record count is computed per run. A run whose bytes are not a whole number of
            // records leaves a tail that is never walked.
            totalRecords += clusters * _bytesPerCluster / _bytesPerRecord;
            // A tail like that means the walk cannot cover the whole table, so it is not reported
            // as complete.
            if (clusters * _bytesPerCluster % _bytesPerRecord != 0) anyPartialRun = true;
        }
        if (totalRecords <= 0)
        {
            // We could not find a usable table. Say so rather than reporting "nothing
            // deleted" - which would sound like a clean bill of health we do not have.
            EnumerationComplete = false;
            yield break;
        }

        // Being able to stop a scan is no use if stopping still reports a finished
        // answer. Whether we hit the cap or bailed out, what we say is "here is what we
        // found" rather than "here is everything there is".
        if (totalRecords > MaxRecordsScanned) { totalRecords = MaxRecordsScanned; EnumerationComplete = false; }
        else EnumerationComplete = !anyPartialRun;
        RecordsWalked = 0;

        for (long number = 0; number < totalRecords; number++)
        {
            // Cancelling between records keeps the partial results already yielded but clears
            // EnumerationComplete.
            if (ct.IsCancellationRequested) { EnumerationComplete = false; yield break; }
            // This is a count of records visited, including ones that yielded nothing.
            RecordsWalked = number + 1;

            NtfsEntry? entry = null;
            try
            {
                var rec = ReadRecord(number);
                if (rec != null) entry = Parse(rec, (int)number);
            }
            catch { /* one bad record must not abort the scan */ }

            // Records that fail to read or parse are skipped. Their numbers are still counted as
            // walked.
            if (entry != null) yield return entry;
        }
    }

    /// <summary>
    /// Reads one file record by record number, following the table's own run list.
    /// Records are served from a window of up to 256 KB of the table, which is
    /// refilled whenever a record falls outside it.
    /// </summary>
    private byte[]? ReadRecord(long number)
    {
        // Records per cluster, for example 4096 / 1024 = 4. It is at least 1, so records larger
        // than a cluster do not divide by zero.
        long recordsPerCluster = Math.Max(1, _bytesPerCluster / _bytesPerRecord);
        long seen = 0;
        foreach (var (lcn, clusters) in _mftRuns)
        {
            long here = clusters * recordsPerCluster;
            // When a record spans several clusters, a run holds clusters divided by
            // clusters-per-record records. For example, 64 clusters of 512 bytes hold 64 / 2 = 32
            // records of 1024 bytes.
            if (_bytesPerRecord > _bytesPerCluster)
                here = clusters / Math.Max(1, _bytesPerRecord / _bytesPerCluster);

            if (number < seen + here)
            {
                long index = number - seen;
                long byteOffset = lcn * _bytesPerCluster + index * _bytesPerRecord;

                // Read a window at a time, not one record at a time: the table is
                // walked record by record, so most reads land in the window already
                // held. The window is only valid while it stays inside the run it was
                // read from.
                if (_mftWindowStart >= 0 && byteOffset >= _mftWindowStart &&
                    byteOffset + _bytesPerRecord <= _mftWindowStart + _mftWindowLength)
                {
                    var copy = new byte[_bytesPerRecord];
                    Array.Copy(_mftWindow, byteOffset - _mftWindowStart, copy, 0, _bytesPerRecord);
                    return copy;
                }

                long runEndOffset = (lcn + clusters) * _bytesPerCluster;
                // The window starts on a cluster boundary at or before the record. Later records
                // of the same run then fall inside it.
                long align = byteOffset - byteOffset % _bytesPerCluster;
                // At most a quarter-megabyte, and never past the end of the run.
                int window = (int)Math.Min(256 * 1024L, runEndOffset - align);
                // The window is trimmed to whole clusters. If less than one record remains,
                // nothing is returned.
                window -= window % _bytesPerCluster;
                if (window < _bytesPerRecord) return null;

                // The buffer only grows and is reused between calls. Each record is copied out so
                // callers never share it.
                if (_mftWindow.Length < window) _mftWindow = new byte[window];
                if (_reader.Read(align, _mftWindow, window) != window)
                {
                    // The window is invalidated before the fallback read. Its buffer may now hold
                    // a partial read that must not serve later records.
                    _mftWindowStart = -1;
                    var single = new byte[_bytesPerRecord];
                    if (_reader.Read(byteOffset, single, _bytesPerRecord) != _bytesPerRecord) return null;
                    return single;
                }
                _mftWindowStart = align;
                _mftWindowLength = window;
                var rec = new byte[_bytesPerRecord];
                Array.Copy(_mftWindow, byteOffset - _mftWindowStart, rec, 0, _bytesPerRecord);
                return rec;
            }
            seen += here;
        }
        return null;
    }

    private int _mftWindowLength;
    private byte[] _mftWindow = [];
    private long _mftWindowStart = -1;

    /// <summary>
    /// FILE records carry error-check values in each sector's last two bytes, with
    /// the real bytes parked in the update sequence array (USA). This puts the real
    /// bytes back. Returns false if the record is not one we should trust.
    /// </summary>
    private bool ApplyFixups(byte[] record)
    {
        if (record.Length < 48) return false;
        if (BinaryPrimitives.ReadUInt32LittleEndian(record) != FileMagic) return false;

        int usaOffset = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(4));
        int usaCount = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(6));
        if (usaCount < 1 || usaOffset < 42 || usaOffset + usaCount * 2 > record.Length) return false;

        int sectors = record.Length / _bytesPerSector;
        // There must be one update-sequence entry per sector plus the check value itself. A
        // 1024-byte record on 512-byte sectors needs usaCount = 3, and any other count means the
        // record does not fit this volume's geometry.
        if (usaCount - 1 != sectors) return false;

        ushort check = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(usaOffset));
        for (int i = 1; i < usaCount; i++)
        {
            // This is the last two bytes of sector i. With 512-byte sectors, i = 1 gives offset
            // 510 and i = 2 gives offset 1022.
            int tail = i * _bytesPerSector - 2;
            if (tail + 2 > record.Length) return false;
            // A mismatch means the sector was torn mid-write - a power cut. The record
            // cannot be trusted, and silently using it would show a thing that was
            // never really there.
            if (BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(tail)) != check) return false;
            // Entry i of the array holds the real bytes for sector i. Entry 0 is the check value
            // read above.
            ushort original = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(usaOffset + i * 2));
            BinaryPrimitives.WriteUInt16LittleEndian(record.AsSpan(tail), original);
        }
        return true;
    }

    private NtfsEntry? Parse(byte[] record, int number)
    {
        if (BinaryPrimitives.ReadUInt32LittleEndian(record) != FileMagic) return null;

        // Extension records carry the shared overflow of a file's attributes, not a
        // file of their own. Their base record is what we want.
        ulong baseRef = BinaryPrimitives.ReadUInt64LittleEndian(record.AsSpan(32));
        // The low 48 bits of the base reference are the base record's number. Zero there means
        // this record is itself a base record; anything else is an extension record, which is
        // skipped.
        if ((baseRef & 0x0000FFFFFFFFFFFF) != 0) return null;

        // Fixups are applied here but a failure does not reject the record. The result is carried
        // on as fixupOk so the size and data fields below can be marked untrusted instead.
        bool fixupOk = ApplyFixups(record);
        ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(22));
        bool wasInUse = (flags & FlagInUse) != 0;
        bool isDir = (flags & FlagDirectory) != 0;

        // The name, plus the FILE_NAME's own modified time. That time is only a
        // fallback: the one in $STANDARD_INFORMATION, which is what Explorer shows,
        // is preferred when it can be read.
        if (!TryReadBestFileName(record, out var name, out var nameModified)) return null;

        long size = 0;
        bool dataViewComplete = false;       // the file is known to hold no data
        uint firstCluster = 0;
        int runClusters = 0;
        bool sizeAssured = false;
        bool extentsAssured = false;
        byte[] data = Array.Empty<byte>();
        List<(long lcn, long clusters)>? runs = null;
        bool hasAttributeList = FindAttribute(record, AttrAttributeList).Length != 0;

        var dataAttr = FindUnnamedData(record);
        if (dataAttr.Length != 0)
        {
            byte nonResident = dataAttr[8];
            // A resident attribute is the file's data itself, stored inside the table
            // entry, so it is copied out as it is.
            if (nonResident == 0)
            {
                // The record's own answer is the size - if the fixups held. Without
                // them the offsets that locate the attribute are themselves suspect.
                if (!fixupOk)
                {
                    sizeAssured = false;
                }
                else
                {
                    sizeAssured = true;
                    int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(dataAttr.AsSpan(16));
                    int valueOffset = BinaryPrimitives.ReadUInt16LittleEndian(dataAttr.AsSpan(20));
                    // These bounds checks keep a bad length or offset from reading outside the
                    // attribute.
                    if (length >= 0 && valueOffset >= 0 && valueOffset + length <= dataAttr.Length)
                    {
                        data = dataAttr.AsSpan(valueOffset, length).ToArray();
                        size = length;
                        // A resident value of zero length proves the file held no data.
                        dataViewComplete = length == 0;
                    }
                }
            }
            else
            {
                size = BinaryPrimitives.ReadInt64LittleEndian(dataAttr.AsSpan(48));
                // A size of zero is believed only if the fixups held.
                dataViewComplete = fixupOk && size == 0;

                // The mask covers the compressed, encrypted and sparse flag bits. A run list with
                // any of them set is not passed on as plain extents.
                bool compressed = (BinaryPrimitives.ReadUInt16LittleEndian(dataAttr.AsSpan(12)) & 0xC001) != 0;
                var listDecoded = DecodeRuns(dataAttr, out bool listComplete);
                if (!compressed && listComplete && listDecoded.Count > 0 && size > 0)
                {
                    // The run list is passed on as the file's extents only when it agrees
                    // with the attribute's own VCN range and sizes; a list that does not
                    // would point at the wrong clusters.
                    long lengths = 0;
                    bool lengthOk = true;
                    foreach (var extent in listDecoded)
                    {
                        // Every extent must start after cluster 0, fit in 32 bits, and end inside
                        // the volume.
                        if (extent.lcn <= 0 || extent.lcn > uint.MaxValue || extent.clusters <= 0
                            || extent.lcn + extent.clusters > _totalClusters)
                        { lengthOk = false; break; }
                        lengths += extent.clusters;
                        if (lengths > _totalClusters) { lengthOk = false; break; }
                    }

                    long runLowVcn = BinaryPrimitives.ReadInt64LittleEndian(dataAttr.AsSpan(16));
                    long runHighVcn = BinaryPrimitives.ReadInt64LittleEndian(dataAttr.AsSpan(24));
                    long bytesPerCluster = _bytesPerCluster;
                    long listAllocated = lengths * bytesPerCluster;
                    long allocatedSize = BinaryPrimitives.ReadInt64LittleEndian(dataAttr.AsSpan(40));
                    long initializedSize = BinaryPrimitives.ReadInt64LittleEndian(dataAttr.AsSpan(56));

                    // The clusters must add up to the attribute's VCN span, and their total bytes
                    // must match the allocated size. For example, low VCN 0 and high VCN 9 require
                    // exactly 10 clusters.
                    if (lengthOk && lengths == runHighVcn - runLowVcn + 1
                        && listAllocated == allocatedSize && size <= listAllocated
                        && initializedSize >= size)
                        runs = listDecoded;
                }

                // The extents count as assured only when the trusted list is a single run.
                extentsAssured = runs != null && runs.Count == 1;
                // firstCluster and runClusters come from the decoded list even when it failed the
                // checks above. runs stays null in that case.
                if (listDecoded.Count > 0 && listDecoded[0].lcn > 0
                    && listDecoded[0].lcn < _totalClusters && listDecoded[0].lcn <= uint.MaxValue)
                {
                    firstCluster = (uint)listDecoded[0].lcn;
                    long total = 0;
                    foreach (var (_, clusters) in listDecoded) total += clusters;
                    // The total is clamped so a huge run count cannot overflow the int.
                    runClusters = (int)Math.Min(int.MaxValue, total);
                }
            }
        }

        // Reuse check against $Bitmap, for a trusted run list only. Partial freedom is
        // not proof a run survived, so the space counts as unused only when every
        // cluster of every run is free.
        bool bitmapChecked = false;
        bool bitmapRunsFree = false;
        if (!sizeAssured && HasBitmap && runs != null)
        {
            bitmapChecked = true;
            bitmapRunsFree = true;
            foreach (var (lcn, clustersInRun) in runs)
            {
                for (long c = lcn; c < lcn + clustersInRun; c++)
                {
                    if (!IsClusterFree(c)) { bitmapRunsFree = false; break; }
                }
                if (!bitmapRunsFree) break;
            }
        }

        // The $STANDARD_INFORMATION time is used when readable. Otherwise the FILE_NAME time is
        // the fallback, and either may be null.
        DateTime? modified = ReadStandardInfoModified(record) ?? nameModified;

        int sequence = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(16));
        (long parentRecord, int parentSequence) = ReadParentReference(record);

        // Directories are remembered as they are read, so the paths of everything filed
        // under them can be worked out with ResolveParentPath.
        if (isDir && !string.IsNullOrEmpty(name))
            _directories[number] = (name, sequence, parentRecord, parentSequence, wasInUse);

        return new NtfsEntry(name, "", number, !wasInUse, isDir, size, firstCluster, runClusters,
            sizeAssured, data, extentsAssured, fixupOk, bitmapRunsFree, bitmapChecked, modified,
            parentRecord, parentSequence, runs, hasAttributeList, dataViewComplete);
    }

    // Directory records seen so far, by record number.
    private readonly Dictionary<long, (string name, int sequence, long parentRecord, int parentSeq, bool inUse)> _directories = [];

    /// <summary>
    /// Resolves a record's full path by walking the chain of parents up to the
    /// volume root. Returns null if any link is missing or carries a stale
    /// sequence - a record number reused by a different directory would otherwise
    /// splice in the wrong path.
    /// </summary>
    public string? ResolveParentPath(long parentRecord, int parentSequence)
    {
        try
        {
            var parts = new List<string>();
            var seen = new HashSet<long>();
            long rec = parentRecord;
            int seq = parentSequence;

            // The depth cap of 64 and the seen set together stop a looped or corrupt parent chain
            // from running forever.
            for (int depth = 0; depth < 64; depth++)
            {
                // The walk stops at the root, which itself adds no name.
                if (rec == RecordRootDir)
                {
                    parts.Reverse();
                    // A parent that is the root directly gives an empty path, not null.
                    return parts.Count == 0 ? "" : string.Join("\\", parts);
                }
                if (rec <= 0 || !seen.Add(rec)) return null;
                if (!_directories.TryGetValue(rec, out var d)) return null;
                // The sequence must match exactly, except that a deleted parent may sit
                // one ahead of what its children recorded, since freeing a record bumps it.
                if (d.sequence != seq && !(!d.inUse && d.sequence == seq + 1)) return null;
                parts.Add(d.name);
                rec = d.parentRecord;
                seq = d.parentSeq;
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A record can carry several FILE_NAME attributes: DOS 8.3 names for old
    /// programs, plus one per hard link. We take the first Win32 or Win32 and DOS
    /// name, and otherwise the first readable name.
    /// </summary>
    private static bool TryReadBestFileName(byte[] record, out string name, out DateTime? modified)
    {
        name = "";
        modified = null;
        bool found = false;
        foreach (var attr in FindAttributes(record, AttrFileName))
        {
            if (!TryReadFileName(attr, out var n, out var m, out byte nameSpace)) continue;
            // Pick the name Windows Explorer shows when both the DOS alias and a
            // real long name are present: prefer Win32-only (1) or Win32&DOS (3)
            // over the 8.3 (DOS) alias, regardless of attribute order.
            if (!found || nameSpace == 1 || nameSpace == 3)
            {
                name = n;
                modified = m;
                found = true;
                // The first Win32-style name wins, even if later attributes hold other hard-link
                // names.
                if (nameSpace == 1 || nameSpace == 3) break;
            }
        }
        return found;
    }

    /// <summary>
    /// $FILE_NAME attribute value: the attribute header, then a resident value whose
    /// first fields are a reference to the parent directory and the file's timestamps.
    /// </summary>
    private static bool TryReadFileName(byte[] attr, out string name, out DateTime? modified) =>
        TryReadFileName(attr, out name, out modified, out _);

    private static bool TryReadFileName(byte[] attr, out string name, out DateTime? modified, out byte nameSpace)
    {
        name = "";
        modified = null;
        nameSpace = 255;
        try
        {
            int valueOffset = BinaryPrimitives.ReadUInt16LittleEndian(attr.AsSpan(20));
            int valueLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(attr.AsSpan(16));
            // The FILE_NAME value has 66 bytes of fixed fields before the name.
            if (valueOffset < 0 || valueLength < 66 || valueOffset + valueLength > attr.Length) return false;

            var value = attr.AsSpan(valueOffset, valueLength);
            // Byte 64 holds the name length in UTF-16 characters and byte 65 holds the namespace.
            // For example, a 5-character name needs 66 + 10 = 76 bytes.
            int nameChars = value[64];
            if (nameChars <= 0 || 66 + nameChars * 2 > value.Length) return false;

            name = Encoding.Unicode.GetString(value.Slice(66, nameChars * 2));
            if (string.IsNullOrWhiteSpace(name)) return false;
            nameSpace = value[65];

            // CreationTime at offset 8 of the value; modified is what a "before X" filter cares about.
            long modifiedTicks = BinaryPrimitives.ReadInt64LittleEndian(value.Slice(16));
            // Zero or negative times are left as null rather than shown as a bogus date.
            if (modifiedTicks > 0 && modifiedTicks < long.MaxValue)
            {
                // FromFileTimeUtc throws for values past its range. Such a time becomes null and
                // the name is still kept.
                try { modified = DateTime.FromFileTimeUtc(modifiedTicks); }
                catch { modified = null; }
            }
            return true;
        }
        catch { return false; }
    }

    // ------------------------------------------------------------------
    // Attribute-level helpers
    // ------------------------------------------------------------------

    /// <summary>Every attribute of a given type in the record, in order, header
    /// included. Best effort - a malformed record stops the walk.</summary>
    private static List<byte[]> FindAttributes(byte[] record, uint wanted)
    {
        var found = new List<byte[]>();
        try
        {
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(20));
            int limit = (int)BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(24));
            // Offset 24 is the record's used size. If it is out of range, the whole buffer is the
            // bound.
            if (limit <= 0 || limit > record.Length) limit = record.Length;

            int guard = 0;                                  // a broken chain must not spin forever
            // At most 64 attributes are visited, so a chain that never advances cannot loop.
            while (offset >= 0 && offset + 8 <= limit && guard++ < 64)
            {
                uint type = BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(offset));
                if (type == AttrEnd) break;

                int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(offset + 4));
                // A zero or oversized attribute length ends the walk, since the next offset could
                // not be trusted.
                if (length <= 0 || offset + length > limit) break;

                if (type == wanted) found.Add(record.AsSpan(offset, length).ToArray());
                offset += length;
            }
        }
        catch { /* keep what was found */ }
        return found;
    }

    /// <summary>First attribute of a given type in the record, header included.
    /// Best effort - a malformed record yields nothing rather than junk.</summary>
    private static byte[] FindAttribute(byte[] record, uint wanted)
    {
        try
        {
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(record.AsSpan(20));
            int limit = (int)BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(24));
            if (limit <= 0 || limit > record.Length) limit = record.Length;

            int guard = 0;                                  // a broken chain must not spin forever
            while (offset >= 0 && offset + 8 <= limit && guard++ < 64)
            {
                uint type = BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(offset));
                if (type == AttrEnd) break;

                int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(record.AsSpan(offset + 4));
                if (length <= 0 || offset + length > limit) break;

                if (type == wanted)
                    return record.AsSpan(offset, length).ToArray();
                offset += length;
            }
        }
        catch { /* treat as not found */ }
        return Array.Empty<byte>();
    }

    /// <summary>
    /// The file's unnamed, ordinary $DATA attribute. An attribute carrying a name - an
    /// alternate data stream - is an add-on, not the file, and its length says nothing
    /// about how big the user's file was, so it must never be the one taken.
    /// </summary>
    private static byte[] FindUnnamedData(byte[] record)
    {
        foreach (var candidate in FindAttributes(record, AttrData))
        {
            try
            {
                if (candidate.Length < 24) continue;
                // Byte 9 is the attribute's name length, and nonzero means an alternate data
                // stream.
                if (candidate[9] != 0) continue;                    // named $DATA (ADS), not the file
                if (candidate[8] != 0)
                {
                    // Only the first VCN segment is the file's extent table. A
                    // later segment describes part of it, never the whole thing.
                    if (candidate.Length < 64) continue;
                    // Offset 16 of a non-resident header is the lowest VCN, which must be 0 for
                    // the first segment.
                    if (BinaryPrimitives.ReadUInt64LittleEndian(candidate.AsSpan(16)) != 0) continue;
                }
                return candidate;
            }
            catch { /* malformed candidate */ }
        }
        return Array.Empty<byte>();
    }

    private static DateTime? ReadStandardInfoModified(byte[] record)
    {
        try
        {
            var attr = FindAttribute(record, AttrStandardInfo);
            // Only a resident $STANDARD_INFORMATION is read.
            if (attr.Length == 0 || attr[8] != 0) return null;
            int valueOffset = BinaryPrimitives.ReadUInt16LittleEndian(attr.AsSpan(20));
            int valueLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(attr.AsSpan(16));
            if (valueOffset < 0 || valueLength < 16 || valueOffset + valueLength > attr.Length) return null;
            // Offset 8 of the value is the modification time, after the creation time at offset 0.
            long ticks = BinaryPrimitives.ReadInt64LittleEndian(attr.AsSpan(valueOffset + 8));
            if (ticks <= 0 || ticks >= long.MaxValue) return null;
            try { return DateTime.FromFileTimeUtc(ticks); } catch { return null; }
        }
        catch { return null; }
    }

    private static (long parentRecord, int parentSequence) ReadParentReference(byte[] record)
    {
        try
        {
            foreach (var attr in FindAttributes(record, AttrFileName))
            {
                // Only the first FILE_NAME with a long enough value supplies the parent. A record
                // with none gives (0, 0), which ResolveParentPath rejects.
                int valueOffset = BinaryPrimitives.ReadUInt16LittleEndian(attr.AsSpan(20));
                int valueLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(attr.AsSpan(16));
                if (valueOffset < 0 || valueLength < 66 || valueOffset + valueLength > attr.Length) continue;
                ulong parent = BinaryPrimitives.ReadUInt64LittleEndian(attr.AsSpan(valueOffset, 8));
                // A file reference packs the record number into the low 48 bits and the sequence
                // number into the high 16. For example, 0x0007_0000_0000_0005 is record 5 with
                // sequence 7.
                return ((long)(parent & 0x0000FFFFFFFFFFFF), (int)(parent >> 48));
            }
        }
        catch { }
        return (0, 0);
    }

    /// <summary>
    /// Decode a non-resident attribute's mapping pairs.
    /// Each run is a header byte (low nibble = length of the length field,
    /// high nibble = length of the offset field), then the run length in
    /// clusters, then its position as a SIGNED offset from the previous run.
    /// A header of 0 ends the list.
    /// </summary>
    private static List<(long lcn, long clusters)> DecodeRuns(byte[] attr) =>
        DecodeRuns(attr, out _);

    /// <summary>
    /// Same, but says whether the list is complete in this record. A list can
    /// continue in another record, and one we read only half of is not the whole
    /// file - taking it as if it were would lose half of what was deleted.
    /// </summary>
    private static List<(long lcn, long clusters)> DecodeRuns(byte[] attr, out bool complete)
    {
        complete = false;
        var runs = new List<(long lcn, long clusters)>();
        try
        {
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(attr.AsSpan(32));
            if (offset <= 0 || offset >= attr.Length) return runs;

            long lcn = 0;
            int guard = 0;
            // The guard caps the list at 4096 runs, so a corrupt list cannot loop without end.
            while (offset < attr.Length && attr[offset] != 0 && guard++ < 4096)
            {
                int lengthSize = attr[offset] & 0x0F;
                int offsetSize = (attr[offset] >> 4) & 0x0F;
                offset++;
                if (lengthSize == 0 || lengthSize > 8 || offsetSize > 8 || offset + lengthSize + offsetSize > attr.Length) break;

                long clusters = 0;
                for (int i = 0; i < lengthSize; i++) clusters |= (long)attr[offset + i] << (8 * i);
                offset += lengthSize;

                // Stopping here leaves complete false, so a file with a sparse run is never
                // treated as having a whole, trusted run list.
                if (offsetSize == 0) return runs;       // sparse run: part of the file holds no data

                long delta = 0;
                for (int i = 0; i < offsetSize; i++) delta |= (long)attr[offset + i] << (8 * i);
                // The offset is signed, so a set top bit is extended through the upper bytes. A
                // one-byte offset of 0xFF is -1, meaning this run starts one cluster before the
                // previous one.
                if ((attr[offset + offsetSize - 1] & 0x80) != 0)          // sign-extend
                    delta |= -1L << (8 * offsetSize);
                offset += offsetSize;

                // Each offset is relative to the previous run's start. A start at or below zero
                // cannot be real data, so decoding stops there.
                lcn += delta;
                if (clusters <= 0 || lcn <= 0) break;
                runs.Add((lcn, clusters));
            }
            // A cleanly ended list says so; running out of room first leaves it
            // marked incomplete.
            if (offset < attr.Length && attr[offset] == 0) complete = true;
        }
        catch { /* malformed run list - present nothing we could not read */ }
        return runs;
    }

    /// <summary>
    /// Rounds up to a multiple of to. For example, Align(1000, 512) is 1024.
    /// </summary>
    private static long Align(long n, int to) => (n + to - 1) / to * to;

    // ------------------------------------------------------------------
    /// <summary>Say, in one plain sentence, why a drive could not be read - what
    /// the app shows instead of a bare "couldn't read this drive".</summary>
    public static string Explain(MountFailure f) => f switch
    {
        MountFailure.CannotRead        => "We couldn't read the start of this drive, so we can't tell what's on it.",
        MountFailure.NotNtfs           => "This drive isn't formatted as NTFS, so this scan doesn't apply to it.",
        MountFailure.UnsupportedGeometry => "This drive's NTFS layout isn't one we can read safely, so we stopped rather than guess at it.",
        MountFailure.MftUnreadable     => "We couldn't read this drive's file table. That's where deleted entries would be, so we can't tell you whether there are any.",
        _                              => "We couldn't read this drive, and we can't tell you why.",
    };

    public enum MountFailure
    {
        Unknown,
        CannotRead,
        NotNtfs,
        UnsupportedGeometry,
        MftUnreadable,
    }
}
