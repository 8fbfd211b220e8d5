/*
 * Walks a directory tree on a background task and records each file's path, size, modification
 * time and top-level subfolder, then derives per-folder totals, the largest files and sets of
 * files with identical content. Duplicate detection narrows the candidates in three steps: equal
 * size of at least 1 MB, then a SHA-256 of the first 64 KB, then a SHA-256 of the whole file, and
 * it skips files whose link count is above one. Caps on files walked, files hashed and sets
 * returned bound the work, and flags in the result report when a cap was hit. AnalyzeAsync stores
 * the latest result, root and scan time. Squarify separately turns sized items into treemap
 * rectangles.
 */
using System.IO;
using System.IO.Enumeration;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace TelneVia.Services;

public class DiskAnalyzerService
{
    private const int MaxFiles = 600_000;
    private const long DupMinSize = 1L << 20;        // 1 MB
    /// <summary>
    /// Budget of paths hashed across all size groups together, not per group.
    /// </summary>
    private const int MaxHashCandidates = 4_000;
    /// <summary>
    /// Also limits the largest-files list in Analyze.
    /// </summary>
    public const int MaxDuplicateSets = 200;
    private const int DupHeadBytes = 64 * 1024;
    /// <summary>
    /// Groups larger than this close each file after its head and reopen it later for the full
    /// hash.
    /// </summary>
    private const int MaxOpenPerGroup = 24;          // concurrent streams cap
    private const int ProgressEvery = 20_000;
    private const string RootFilesBucket = "(root files)";
    private const string OtherBucket = "(other)";

    /// <summary>
    /// Recursion is off because Analyze keeps its own stack. Reparse points are skipped so
    /// junctions and symlinks are not followed into cycles or counted twice.
    /// </summary>
    private static readonly EnumerationOptions WalkOptions = new EnumerationOptions
    {
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.ReparsePoint,
        IgnoreInaccessible = true,
        MatchType = MatchType.Win32,
    };

    public DiskAnalyzerService() { }

    /// <summary>
    /// Raised from the worker thread started by AnalyzeAsync, so handlers do not run on the
    /// caller's thread.
    /// </summary>
    public event Action<string>? OnLog;
    private void Log(string m) => OnLog?.Invoke(m);

    public AnalysisResult? LastResult { get; private set; }
    public string? LastRoot { get; private set; }
    public DateTime? LastScanUtc { get; private set; }

    public async Task<AnalysisResult> AnalyzeAsync(string root, CancellationToken ct = default)
    {
        // The Last* properties change only when the scan succeeds, because a cancelled or failed
        // task throws at this await.
        var r = await Task.Run(() => Analyze(root, ct), ct);
        LastResult = r; LastRoot = root; LastScanUtc = DateTime.UtcNow;
        return r;
    }

    private AnalysisResult Analyze(string root, CancellationToken ct)
    {
        // --- walk the whole tree (CT)-----------------------------------
        var all = new List<(string Path, long Length, DateTime LastWriteUtc, string TopLevel)>(8192);
        long total = 0;
        int files = 0;
        bool walkCapped = false;
        // GetFileName returns empty for a drive root or a path ending in a separator, and that
        // case falls into OtherBucket.
        string NameOf(string topDir)
        {
            var n = Path.GetFileName(topDir);
            return string.IsNullOrEmpty(n) ? OtherBucket : n;
        }

        // The bucket is null only for the root. Each direct child directory takes its own name,
        // and deeper directories inherit it, so C:\data\a\b is counted under "a".
        var stack = new Stack<(string Dir, string? Bucket)>();
        stack.Push((root, null));
        while (stack.Count > 0 && !walkCapped)
        {
            ct.ThrowIfCancellationRequested();
            var (dir, bucket) = stack.Pop();
            var effBucket = bucket ?? RootFilesBucket;
            // A failure while enumerating a directory skips the rest of it, but entries already
            // read from it stay counted.
            try
            {
                foreach (var e in new FileSystemEnumerable<(bool Dir, string Path, long Len, DateTime Mod)>(
                             dir, (ref FileSystemEntry entry) => (entry.IsDirectory, entry.ToFullPath(),
                             entry.Length, entry.LastWriteTimeUtc.UtcDateTime), WalkOptions))
                {
                    if (e.Dir) { stack.Push((e.Path, bucket ?? NameOf(e.Path))); continue; }
                    total += e.Len; all.Add((e.Path, e.Len, e.Mod, effBucket));
                    // The counter increments before the check, so exactly MaxFiles files are
                    // recorded before the walk stops.
                    if (++files >= MaxFiles) { Log($"Walk capped at {MaxFiles:N0} files"); walkCapped = true; break; }
                    if (files % ProgressEvery == 0) Log($"Scanning… {files:N0} files, {FormatSize(total)}");
                }
            }
            catch { }
        }

        // --- folders: rollup by top-level subfolder --------------------
        var folders = all.GroupBy(x => x.TopLevel)
            .Select(g => new FolderSize(g.Key,
                Path.Combine(root, g.Key == RootFilesBucket ? "" : g.Key),
                g.Sum(x => x.Length)))
            .OrderByDescending(f => f.SizeBytes)
            .ToList();

        // --- large files list: all sorted desc, top 200 for UI ---------
        var top = all.OrderByDescending(x => x.Length).Take(MaxDuplicateSets)
            .Select(x => new LargeFile(x.Path, x.Length, x.LastWriteUtc)).ToList();

        var (dupes, dupCapped, dupChecked, dupTrunc) = FindDuplicates(all, ct);

        // Capped is true exactly when the walk hit MaxFiles.
        return new AnalysisResult(total, folders, top, dupes, files, files >= MaxFiles)
        {
            DuplicatesCapped = dupCapped,
            DuplicateCandidatesChecked = dupChecked,
            DuplicateSetsTruncated = dupTrunc,
        };
    }

    private (List<DuplicateGroup> Groups, bool Capped, int Checked, bool Truncated) FindDuplicates(
        List<(string Path, long Length, DateTime LastWriteUtc, string TopLevel)> all, CancellationToken ct)
    {
        var list = new List<DuplicateGroup>();
        bool capped = false;
        int checkedCount = 0;
        // Any failure other than cancellation marks the result capped and keeps the sets found so
        // far.
        try
        {
            // Largest sizes come first, so when the hashing budget runs out it is the smaller
            // files that go unchecked.
            var sizeGroups = all.Where(x => x.Length >= DupMinSize).GroupBy(x => x.Length)
                .Where(g => g.Count() > 1).OrderByDescending(g => g.Key).ToList();

            // Used only for the progress text.
            int totalPossible = Math.Min(sizeGroups.Sum(g => g.Count()), MaxHashCandidates);
            int lastProgress = 0;

            foreach (var g in sizeGroups)
            {
                ct.ThrowIfCancellationRequested();
                int remaining = MaxHashCandidates - checkedCount;
                // A single remaining slot cannot hold a pair, so hashing stops.
                if (remaining < 2) { Log("Duplicate hashing capped"); capped = true; break; }
                var paths = g.Select(x => x.Path).ToList();
                // Example: with 3,990 paths checked and a group of 30, only the first 10 are
                // hashed.
                if (paths.Count > remaining) { paths = paths.GetRange(0, remaining); capped = true; }
                checkedCount += paths.Count;

                if (checkedCount - lastProgress >= 250)
                {
                    lastProgress = checkedCount;
                    Log($"Checking for duplicates… {checkedCount:N0}/{totalPossible:N0} candidates");
                }

                var matches = MatchGroup(paths, g.Key, ct);
                foreach (var m in matches)
                    list.Add(new DuplicateGroup(g.Key, m));
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { capped = true; }

        // Computed before Take, so the flag shows that sets were dropped.
        bool truncated = list.Count > MaxDuplicateSets;
        // Ranked by wasted bytes: three copies of 10 MB score 20 MB.
        var keep = list.OrderByDescending(g => g.SizeBytes * (g.Paths.Count - 1))
            .Take(MaxDuplicateSets).ToList();
        return (keep, capped, checkedCount, truncated);
    }

    // --- hardlink identity ---------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    private struct BY_HANDLE_FILE_INFORMATION
    {
        /// <summary>
        /// Field order and types mirror the Win32 structure so marshalling fills it in place. Only
        /// nNumberOfLinks is read.
        /// </summary>
        public uint dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
        public uint dwVolumeSerialNumber, nFileSizeHigh, nFileSizeLow;
        public uint nNumberOfLinks, nFileIndexHigh, nFileIndexLow;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out BY_HANDLE_FILE_INFORMATION info);

    // Hardlinks share one MFT record: same file, many paths. Excluded from
    // content-dup sets.
    private static bool IsHardLinked(FileStream fs)
    {
        // A failed call or an exception returns false, so the file stays a candidate.
        try { return GetFileInformationByHandle(fs.SafeFileHandle, out var i) && i.nNumberOfLinks > 1; }
        catch { return false; }
    }

    /// <summary>
    /// Returns the sets of paths among same-sized files whose full SHA-256 hashes match. Files that
    /// cannot be opened or read drop out silently.
    /// </summary>
    private static List<List<string>> MatchGroup(List<string> paths, long size, CancellationToken ct)
    {
        var result = new List<List<string>>();
        // Small groups keep their streams open so the full hash continues after the head.
        bool streaming = paths.Count <= MaxOpenPerGroup;
        // One buffer serves both the head reads here and the remaining reads in FullHash.
        var buf = new byte[DupHeadBytes];
        var states = new List<HashState>(paths.Count);
        // Streams in states are disposed in the finally block on every exit, including
        // cancellation.
        try
        {
            // Callers pass sizes of at least 1 MB, so this is the full 64 KB in practice.
            int headLen = (int)Math.Min(DupHeadBytes, size);
            foreach (var p in paths)
            {
                ct.ThrowIfCancellationRequested();
                var st = new HashState { Path = p };
                try
                {
                    st.Stream = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read,
                                               bufferSize: DupHeadBytes, FileOptions.SequentialScan);
                    if (IsHardLinked(st.Stream)) { st.Dispose(); continue; } // hard links are not duplicates
                    // Seeded with the head bytes while the stream stays positioned after the head,
                    // so FullHash can continue without rereading.
                    st.Running = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    int got = 0;
                    // Read may return fewer bytes than asked. It stops early if the file ends
                    // sooner than its recorded size.
                    while (got < headLen)
                    {
                        int n = st.Stream.Read(buf, got, headLen - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    st.Running.AppendData(buf, 0, got);
                    // A separate hash of the head alone is the grouping key for the first pass.
                    st.Head = Convert.ToHexString(SHA256.HashData(buf.AsSpan(0, got)));
                    // In non-streaming mode both objects are released here, and FullHash later
                    // rehashes the file from disk.
                    if (!streaming) { st.Stream.Dispose(); st.Stream = null; st.Running.Dispose(); st.Running = null; }
                    states.Add(st);
                }
                catch { st.Dispose(); }
            }

            // Files whose heads differ cannot be identical, so only head groups of two or more are
            // fully hashed.
            foreach (var byHead in states.GroupBy(s => s.Head).Where(g => g.Count() > 1))
            {
                var byFull = new Dictionary<string, List<string>>();
                foreach (var s in byHead)
                {
                    // A null result means a read error, and that file is left out.
                    var full = FullHash(s, buf, ct);
                    if (full is null) continue;
                    if (!byFull.TryGetValue(full, out var l)) { l = new List<string>(); byFull[full] = l; }
                    l.Add(s.Path);
                }
                // One head group can split into several full-content sets.
                foreach (var kv in byFull.Where(k => k.Value.Count > 1)) result.Add(kv.Value);
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }
        finally { foreach (var s in states) s.Dispose(); }
        return result;
    }

    /// <summary>Finish a streaming or reopen-based full hash from an already-read head buffer.</summary>
    private static string? FullHash(HashState st, byte[] buf, CancellationToken ct)
    {
        try
        {
            // Reading from the current position to the end means the running hash covers the head
            // plus the rest, which is the whole file.
            if (st.Stream is not null && st.Running is not null)
            {
                int n;
                while ((n = st.Stream.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    st.Running.AppendData(buf, 0, n);
                }
                return Convert.ToHexString(st.Running.GetHashAndReset());
            }
            // group exceeded stream cap → reopen & hash whole file
            return HashFile(st.Path);
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
    }

    /// <summary>
    /// Returns null on any open or read failure.
    /// </summary>
    private static string? HashFile(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                                          bufferSize: DupHeadBytes, FileOptions.SequentialScan);
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(fs));
        }
        catch { return null; }
    }

    /// <summary>
    /// Thresholds are binary: 5,242,880 bytes gives "5 MB" and 1,610,612,736 bytes gives "1.50 GB".
    /// </summary>
    public static string FormatSize(long b)
    {
        if (b >= 1 << 30) return $"{b / 1073741824.0:F2} GB";
        if (b >= 1 << 20) return $"{b / 1048576.0:F0} MB";
        if (b >= 1 << 10) return $"{b / 1024.0:F0} KB";
        return $"{b} B";
    }

    /// <summary>
    /// Squarified treemap. Items of size zero or less are dropped, the rest are placed largest
    /// first, and each tile's area is proportional to its size.
    /// </summary>
    public static List<Tile> Squarify(IReadOnlyList<(string Label, long Size)> items,
                                      double width, double height)
    {
        var result = new List<Tile>();
        if (width <= 0 || height <= 0) return result;
        var pos = items.Where(i => i.Size > 0).OrderByDescending(i => i.Size).ToList();
        if (pos.Count == 0) return result;

        double total = pos.Sum(i => (double)i.Size);
        // Converts size units to area. A 100×50 area with a total of 1,000 gives 5 area units per
        // size unit.
        double scale = (width * height) / total;

        var rc = (X: 0.0, Y: 0.0, W: width, H: height);
        int idx = 0;
        var row = new List<(string Label, long Size)>();
        while (idx < pos.Count)
        {
            double side = Math.Min(rc.W, rc.H);
            var with = new List<(string Label, long Size)>(row) { pos[idx] };
            // The next item joins the row while it does not worsen the row's worst aspect ratio.
            // Otherwise the row is laid out and the same item starts a new row, because idx is not
            // advanced.
            if (row.Count == 0 || Worst(with, side) <= Worst(row, side)) { row = with; idx++; continue; }
            Layout(row, ref rc); row = new List<(string, long)>();
        }
        // Places the row still open when the items run out.
        if (row.Count > 0) Layout(row, ref rc);
        return result;

        // Worst aspect ratio of the row's tiles when laid along a side of this length. An empty
        // row scores MaxValue so any first item beats it.
        double Worst(List<(string Label, long Size)> r, double side)
        {
            if (r.Count == 0) return double.MaxValue;
            double sum = r.Sum(i => i.Size * scale);
            double mx = r.Max(i => i.Size * scale);
            double mn = r.Min(i => i.Size * scale);
            double s2 = sum * sum;
            return Math.Max((side * side * mx) / s2, s2 / (side * side * mn));
        }

        // Lays the row as a strip along the shorter side and removes that strip from rc. Example:
        // rc is 100×50 and the row area is 1,000, so the strip is vertical with thickness 1,000/50
        // = 20. Items of area 600 and 400 become tiles 20×30 at (0,0) and 20×20 at (0,30), and rc
        // becomes X=20, W=80.
        void Layout(List<(string Label, long Size)> r, ref (double X, double Y, double W, double H) rc)
        {
            double areaScaled = r.Sum(i => i.Size * scale);
            bool vertical = rc.W >= rc.H;
            double shortSide = vertical ? rc.H : rc.W;
            // Guards the division when the remaining rectangle has collapsed to zero.
            double rowThick = shortSide > 0 ? areaScaled / shortSide : 0;
            double cursor = 0;
            foreach (var it in r)
            {
                double itemScaled = it.Size * scale;
                double along = shortSide > 0 ? itemScaled / rowThick : 0;
                if (vertical)
                {
                    result.Add(new Tile(it.Label, it.Size, rc.X, rc.Y + cursor, rowThick, along));
                }
                else
                {
                    result.Add(new Tile(it.Label, it.Size, rc.X + cursor, rc.Y, along, rowThick));
                }
                cursor += along;
            }
            if (vertical) { rc.X += rowThick; rc.W -= rowThick; }
            else { rc.Y += rowThick; rc.H -= rowThick; }
        }
    }
    // ---- Models ----
    public record LargeFile(string Path, long SizeBytes, DateTime ModifiedUtc);
    public record FolderSize(string Name, string Path, long SizeBytes);
    /// <summary>
    /// SizeBytes is the size of one copy.
    /// </summary>
    public record DuplicateGroup(long SizeBytes, List<string> Paths);
    public record AnalysisResult(long TotalBytes, IReadOnlyList<FolderSize> Folders,
                                 IReadOnlyList<LargeFile> TopFiles,
                                 IReadOnlyList<DuplicateGroup> Duplicates,
                                 int FilesScanned, bool Capped)
    {
        public bool DuplicatesCapped { get; init; }
        public int DuplicateCandidatesChecked { get; init; }
        public bool DuplicateSetsTruncated { get; init; }
    }
    /// <summary>
    /// Per-candidate state. Stream and Running stay set after the head pass only in streaming mode.
    /// </summary>
    private sealed class HashState : IDisposable
    {
        public string Path = "";
        public string Head = "";
        public FileStream? Stream;
        public IncrementalHash? Running;
        public void Dispose()
        {
            try { Stream?.Dispose(); } catch { }
            try { Running?.Dispose(); } catch { }
            // Clearing the fields makes repeated Dispose calls harmless.
            Stream = null; Running = null;
        }
    }
    /// <summary>
    /// Coordinates use the same units as the width and height passed to Squarify.
    /// </summary>
    public record Tile(string Label, long Size, double X, double Y, double W, double H);
}
