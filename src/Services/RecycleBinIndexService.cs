using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TelneVia.Models;

namespace TelneVia.Services
{
    /// <summary>
    /// What's in the Recycle Bin — and can we put it back?
    /// </summary>
    /// <remarks>
    /// We read this account's folder in each fixed volume's <c>$Recycle.Bin</c>. A deleted
    /// file there is two things: an <c>$R…</c> holding the original's data, and a small
    /// <c>$I…</c> <i>index</i> record saying where it came from, how big it was, and when
    /// it was deleted. Other accounts' bins are only counted, never opened.
    ///
    /// A restore copies the <c>$R…</c> data to a chosen folder under a temporary name,
    /// checks the copy's SHA‑256, and only then gives it its real name.
    /// </remarks>
    public class RecycleBinIndexService
    {
        /// <summary>
        /// Zero when idle, one while a scan runs; set and cleared with Interlocked so two
        /// overlapping callers can't both start a scan.
        /// </summary>
        private int _isScanning;
        /// <summary>
        /// Only the first 64 KiB are hashed, so the head hash costs the same for any file size but
        /// cannot tell apart two files that differ only after that point.
        /// </summary>
        private const int HeadHashBytes = 65536;
        /// <summary>
        /// An index record is a short header plus one path, so anything above 64 KiB is refused
        /// before ReadAllBytes can pull an arbitrary file into memory.
        /// </summary>
        private const long MaxIndexRecordBytes = 65536L;

        public List<RecycledItem> Items { get; private set; } = new();

        // Every entry, hidden and system ones included, without recursing.
        internal static readonly EnumerationOptions BinOptions = new()
        {
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = true,
            MatchType = MatchType.Win32
        };

        public event Action<string>? OnLog;
        private void Log(string m) => OnLog?.Invoke(m);

        public DateTime? LastScanTime { get; private set; }
        public bool LastScanSucceeded { get; private set; }
        public string? SkippedReason { get; private set; }

        /// <summary>Index records we opened but could not parse.</summary>
        public int UnreadableMetadataCount { get; private set; }

        /// <summary>$R folder entries. Counted, not listed.</summary>
        public int FolderEntriesNotListed { get; private set; }

        /// <summary>Other accounts with a bin on a scanned drive — counted by name only, never opened.</summary>
        public int OtherAccountsWithDeletedFiles { get; private set; }

        /// <summary>
        /// Total size of the items that have not been restored yet.
        /// </summary>
        public long RestorableBytes => Items.Where(i => i.State == RestoreState.Pending).Sum(i => i.SizeBytes);

        /// <summary>Scans on a background thread; throws if a scan is already running.</summary>
        public async Task<List<RecycledItem>> ScanAsync(CancellationToken ct = default)
        {
            // The flag moves from 0 to 1 only for the first caller; any other caller sees 1 and
            // throws, rather than waiting for the running scan.
            if (Interlocked.CompareExchange(ref _isScanning, 1, 0) != 0)
                throw new InvalidOperationException("Operation already in progress");
            try
            {
                var found = await Task.Run(() => ScanCore(ct), ct);
                // Items is replaced only after a whole scan returns; a cancelled or throwing scan
                // leaves the previous list in place.
                Items = found;
                LastScanTime = DateTime.Now;
                return found;
            }
            finally { Interlocked.Exchange(ref _isScanning, 0); }
        }

        private List<RecycledItem> ScanCore(CancellationToken ct)
        {
            var rows = new List<RecycledItem>();
            // Counters and scope strings are reset at the start, so a scan that stops early never
            // reports figures from the one before.
            UnreadableMetadataCount = 0;
            FolderEntriesNotListed = 0;
            OtherAccountsWithDeletedFiles = 0;
            SkippedReason = null;
            LastScanSucceeded = false;
            LastScanScopes = "";
            LastScanRefusedScopes = "";

            // The SID is how we find *this* account's slice of a shared bin.
            string? sid = null;
            // An identity that can't be read leaves sid null and is handled as "unknown account"
            // just below, not as an error.
            try { sid = WindowsIdentity.GetCurrent().User?.Value; } catch { }
            if (string.IsNullOrEmpty(sid))
            {
                SkippedReason = "We couldn't work out which Windows account this session belongs to, so we didn't read any Recycle Bin.";
                Log("Scan stopped: could not identify the current Windows account.");
                return rows; // LastScanSucceeded stays false — do NOT show "no files to restore"
            }

            var letterToDisk = SafeLetterMap();
            var scanned = new List<string>();
            var refused = new List<string>();

            foreach (var drive in SafeFixedDrives())
            {
                ct.ThrowIfCancellationRequested();
                var root = drive.RootDirectory.FullName;
                var bin = Path.Combine(root, "$Recycle.Bin");

                // No Recycle Bin on this drive: nothing of ours to read there.
                if (!SafeDirectoryExists(bin))
                {
                    scanned.Add(drive.Name.TrimEnd('\\'));
                    continue;
                }

                // The drive letter keys the letter-to-disk map; a drive it doesn't cover gets disk
                // number -1.
                var letter = root.Length > 0 ? char.ToUpperInvariant(root[0]) : '\0';
                int diskNumber = letterToDisk.TryGetValue(letter, out var dn) ? dn : -1;

                // This runs before the account check, so other accounts are counted even on drives
                // where this account has no folder.
                CountSiblingAccounts(bin, sid);

                var mine = Path.Combine(bin, sid);
                if (!SafeDirectoryExists(mine))
                {
                    // This account has no folder in the bin on this drive — counted as
                    // scanned: there's nothing in it for us.
                    scanned.Add(drive.Name.TrimEnd('\\'));
                    continue;
                }

                Log($"Reading the Recycle Bin on {drive.Name.TrimEnd('\\')}…");
                var before = rows.Count;
                // Taken before ReadOneBin appends to rows, so the per-drive log shows only this
                // drive's counts: with 10 rows (3 orphans) before and 14 (4 orphans) after, it
                // reports 4 files, 1 orphan.
                var orphansBefore = rows.Count(r => r.IsOrphan);
                if (ReadOneBin(mine, root, diskNumber, rows, ct))
                {
                    scanned.Add(drive.Name.TrimEnd('\\'));
                    int onDrive = rows.Count - before, orphans = rows.Count(r => r.IsOrphan) - orphansBefore;
                    Log($"{drive.Name.TrimEnd('\\')} — {onDrive} file(s) you can restore, {orphans} of them invisible to Explorer.");
                }
                else
                {
                    refused.Add(drive.Name.TrimEnd('\\'));
                    Log(drive.Name.TrimEnd('\\') + " — skipped: we couldn't list its Recycle Bin.");
                }
            }

            LastScanScopes = string.Join(", ", scanned);
            LastScanRefusedScopes = string.Join(", ", refused);

            // Zero drives scanned means nothing was actually checked, so no "empty bin" result is
            // claimed.
            if (scanned.Count == 0)
            {
                SkippedReason = refused.Count > 0
                    ? "None of this PC's fixed drives would let us list their Recycle Bin."
                    : "We found no fixed drive we could read.";
                return rows; // LastScanSucceeded stays false — no empty state
            }

            if (refused.Count > 0)
            {
                // A scan of the rest comes back looking complete; say which drives were refused.
                SkippedReason = string.Join(", ", refused) + " wouldn't let us list its Recycle Bin.";
            }

            // Set only on the path where at least one drive was read; every early return leaves it
            // false.
            LastScanSucceeded = true;
            Log($"Scan complete: {rows.Count} file(s) you can restore, about {FormatSize(rows.Sum(r => r.SizeBytes))} in total.");
            return rows;
        }

        /// <param name="binDir"><c>$Recycle.Bin\&lt;SID&gt;</c> on a volume.</param>
        /// <returns>false = *we couldn't read it*. NOT "it held nothing".</returns>
        private bool ReadOneBin(string binDir, string volumeRoot, int diskNumber,
            List<RecycledItem> rows, CancellationToken ct)
        {
            List<FileSystemInfo> all;
            try
            {
                // Listed in full up front so both passes below work on the same snapshot of the
                // folder.
                all = new DirectoryInfo(binDir).EnumerateFileSystemInfos("*", RecycleBinIndexService.BinOptions).ToList();
            }
            catch
            {
                return false;
            }

            // Match $I to $R by name, never by their order in the directory listing.
            var byName = new Dictionary<string, FileSystemInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in all)
                if (e.Name.StartsWith("$I", StringComparison.OrdinalIgnoreCase))
                    byName[e.Name] = e;

            foreach (var entry in all)
            {
                ct.ThrowIfCancellationRequested();
                if (!entry.Name.StartsWith("$R", StringComparison.OrdinalIgnoreCase)) continue;
                // Reparse points are skipped so a link placed in the bin cannot point a restore at
                // a file outside it.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;

                if (entry is DirectoryInfo) { FolderEntriesNotListed++; continue; }
                if (entry is not FileInfo fi) continue;

                var meta = MetadataState.Missing;
                string? orig = null;
                DateTime? deleted = null;
                if (byName.TryGetValue(IndexNameFor(entry.Name), out var ix))
                {
                    meta = TryReadIndexRecord(ix, out orig, out deleted);
                    if (meta == MetadataState.Unreadable) UnreadableMetadataCount++;
                    // MetadataState.Unopenable = we couldn't open the record at all.
                    // Record it as such and carry on — `$R` alone is enough to appear.
                }

                if (RecycledItem.TryFrom(new FileRestoreSource(fi), volumeRoot,
                    diskNumber, meta, orig, deleted, out var item))
                    rows.Add(item);
            }
            return true;
        }

        /// <summary>$Rabcdef.ext → $Iabcdef.ext — the name of the matching index record.</summary>
        internal static string IndexNameFor(string rName)
            => rName.Length >= 2 ? "$I" + rName.Substring(2) : rName;

        /// <summary>
        /// Parses a <c>$I…</c> record: 24/28 bytes of header, then the original
        /// path as UTF‑16LE up to the first NUL (or the header's stated length,
        /// where that was given).
        /// </summary>
        /// <remarks>
        /// Bounds the read to what such a record can be before reading it.
        /// </remarks>
        /// <returns>
        /// <c>Unopenable</c> if we could not even open the file — distinct from a file
        /// we opened and could not interpret, which is <c>Unreadable</c>.
        /// </returns>
        private MetadataState TryReadIndexRecord(FileSystemInfo info, out string? originalPath, out DateTime? deletedUtc)
        {
            originalPath = null;
            deletedUtc = null;

            try
            {
                if (info is not FileInfo fi) return MetadataState.Unreadable;
                // Empty or oversized records count as Unreadable: the file opened but cannot be a
                // valid record.
                if (fi.Length <= 0 || fi.Length > MaxIndexRecordBytes) return MetadataState.Unreadable;

                long recordedSize;
                if (TryParseMetadata(File.ReadAllBytes(fi.FullName), out recordedSize, out var deleted, out var path))
                {
                    originalPath = path;
                    deletedUtc = deleted;
                    return MetadataState.Read;
                }
                return MetadataState.Unreadable;
            }
            catch
            {
                return MetadataState.Unopenable;
            }
        }

        /// <summary>
        /// Exposed separately from the filesystem so the byte‑level logic can be tested
        /// on its own.
        /// </summary>
        internal static bool TryParseMetadata(ReadOnlySpan<byte> buf, out long recordedSize, out DateTime deletedUtc, out string originalPath)
        {
            recordedSize = 0;
            deletedUtc = default;
            originalPath = "";

            if (buf.Length < 24) return false;
            long version = BinaryPrimitives.ReadInt64LittleEndian(buf);
            // Only versions 1 and 2 are parsed; any other header value rejects the record.
            if (version is not (1 or 2)) return false;

            recordedSize = BinaryPrimitives.ReadInt64LittleEndian(buf.Slice(8));
            long ft = BinaryPrimitives.ReadInt64LittleEndian(buf.Slice(16));
            // A zero or negative FILETIME is not a usable deletion time, so the record is
            // rejected.
            if (ft <= 0) return false;

            // DateTime.FromFileTimeUtc throws past the largest DateTime, which a
            // corrupt record's FILETIME can reach. Bound before calling.
            if (ft > DateTime.MaxValue.ToFileTimeUtc()) return false;
            deletedUtc = DateTime.FromFileTimeUtc(ft);

            string path;
            if (version == 1)
            {
                // No length — the path is zero padded, so read at most the
                // MAX_PATH‑UTF‑16 bound and cut at the NUL below.
                var rest = buf.Slice(24, Math.Min(520, buf.Length - 24));
                if (rest.Length < 2) return false;
                path = Encoding.Unicode.GetString(rest);
            }
            else
            {
                if (buf.Length < 28) return false;
                // The stated length is in characters, not bytes; a value above int.MaxValue wraps
                // negative and is treated like zero below.
                int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(buf.Slice(24));
                var rest = buf.Slice(28);
                // An odd trailing byte is dropped, since a UTF-16 character needs two.
                int charsAvail = rest.Length / 2;
                if (charsAvail < 1) return false;
                // A zero stated length, or one larger than what's actually present (a
                // corrupt or hostile record), falls back to what's there and the
                // NUL-boundary read, same as V1.
                int chars = (len <= 0 || len > charsAvail) ? charsAvail : len;
                path = Encoding.Unicode.GetString(rest.Slice(0, chars * 2));
            }

            // Cut at the first NUL, or the path carries the record's padding.
            int z = path.IndexOf('\0');
            if (z >= 0) path = path.Substring(0, z);
            // Trimmed after the NUL cut, so surrounding spaces never reach the drive-letter check.
            path = path.Trim();

            // A source we'd replay must be a fully‑qualified drive path. Never a
            // bare name — that resolves against whatever the process's cwd is,
            // which is not the volume the file was recycled from.
            if (path.Length < 3 || path[1] != ':' || !char.IsLetter(path[0])) return false;
            if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            originalPath = path;
            return true;
        }

        /// <summary>
        /// Counts siblings by enumerating SID folder names only — never opening or reading
        /// another account's bin.
        /// </summary>
        private void CountSiblingAccounts(string binDir, string mySid)
        {
            try
            {
                // Only directory names matching S-1-5-21-* are counted; other folder names are
                // ignored.
                foreach (var d in new DirectoryInfo(binDir).EnumerateDirectories("S-1-5-21-*", BinOptions))
                    if (!string.Equals(d.Name, mySid, StringComparison.OrdinalIgnoreCase))
                        OtherAccountsWithDeletedFiles++;
            }
            catch { }
        }

        // MARK: - Restore

        public class RestoreOutcome
        {
            public bool Success;
            public string? WrittenPath;
            public string Message = "";
        }

        public async Task<RestoreOutcome> RestoreAsync(RecycledItem item, string destinationFolder, CancellationToken ct)
            => await Task.Run(() => RestoreCore(item, destinationFolder, ct), ct);

        // Copies the $R data to a half‑finished name and renames it once verified —
        // a failed copy leaves nothing at the real name.
        private RestoreOutcome RestoreCore(RecycledItem item, string destinationFolder, CancellationToken ct)
        {
            // The source is the Recycle Bin's own $R copy; it must still be the one
            // the scan saw.
            var rInfo = new FileInfo(item.RPath);
            // The head hash is checked again so that a different file now at the same $R name
            // isn't restored in place of the scanned one.
            if (!rInfo.Exists || new FileRestoreSource(rInfo).ComputeHeadSha256() is not { } srcHash ||
                !string.Equals(srcHash, item.HeadSha256, StringComparison.OrdinalIgnoreCase))
                return Fail(item.DisplayName + " is no longer in the Recycle Bin — something emptied it since the scan. Run the scan again.");

            // The destination gate decides whether the folder may be written to.
            var check = RestoreDestinationGate.Check(destinationFolder, item.SourceDiskNumber,
                RestoreDestinationGate.SafeLetterMap());
            if (!check.Ok) return Fail(check.Reason!);
            var folder = check.FullPath!;

            // Fall back to a generic name (not DisplayName → "'$R'...") when the recorded
            // source path has no usable filename, e.g. parsed cleanly but ended in "\".
            var leaf             = item.OriginalPath ?? "";
            // An original path ending in a separator gives an empty file name, which is why the
            // fallback built from the $R name is passed in.
            var safeName         = DeepScanService.SanitizeFileName(leaf.Length > 0 ? Path.GetFileName(leaf) : null,
                "recovered-" + Path.GetFileNameWithoutExtension(item.RPath) + Path.GetExtension(item.RPath));
            var preferred = Path.Combine(folder, safeName);

            // Never overwrite. Two deleted files can share a name, and this is
            // someone's *recovery*.
            var final = safeName;
            // Tries "name (1).ext" up to "name (99).ext"; after that the restore is refused
            // instead of overwriting.
            for (int n = 1; File.Exists(preferred) && n <= 99; n++)
            {
                final = $"{Path.GetFileNameWithoutExtension(safeName)} ({n}){Path.GetExtension(safeName)}";
                preferred = Path.Combine(folder, final);
            }
            if (File.Exists(preferred))
                return Fail("There are already too many copies of that name in the folder. Pick another folder.");

            var tmp = preferred + ".brutal-partial";
            // One already sitting at .brutal-partial could be anything; refuse rather
            // than write over it.
            if (File.Exists(tmp))
                return Fail("A part-finished copy is already sitting at " + tmp + ". Move or rename it and try again.");

            bool readFailed = false;   // so the cleanup below knows whose fault it was
            string computed;
            try
            {
                // Stream with a hash computed *during* the one read, through a bounded
                // 128 KiB buffer.
                using var inFs = new FileStream(rInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                // CreateNew fails if the temporary file appeared after the check above, so an
                // existing file is never written over.
                using var outFs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                using var hash  = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buf = new byte[128 * 1024];
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    // Set before each read and cleared after hashing, so an exception during Read
                    // is blamed on the source and one during Write on the destination.
                    readFailed = true;
                    var n = inFs.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    hash.AppendData(buf, 0, n);
                    readFailed = false;
                    outFs.Write(buf, 0, n);
                }
                readFailed = false;
                // Flushed to disk before hashing the written file, so the check reads what was
                // stored.
                outFs.Flush(flushToDisk: true);
                computed = Convert.ToHexString(hash.GetHashAndReset());
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A failed copy can still have left a partial `.brutal-partial`
                // behind. Say what was kept, and that the original is untouched.
                bool kept = File.Exists(tmp);
                string keep = kept
                    ? " What was copied so far is at " + Path.GetFileName(tmp) + "; the original is untouched."
                    : " Nothing was left behind; the original is untouched.";
                return Fail(readFailed
                    ? $"Couldn't read {item.DisplayName} out of the Recycle Bin: {SecurityHelper.SanitizeError(ex)}.{keep}"
                    : $"Couldn't write to {folder}: {SecurityHelper.SanitizeError(ex)}.{keep}");
            }

            // The file is read back from disk and compared with the hash taken while reading,
            // which catches a write that differs from what was read.
            if (!SecurityHelper.VerifyFileHash(tmp, computed))
            {
                // Copied, but it isn't byte‑identical — don't declare a
                // recovery that may not be one. Keep it under the partial
                // name, and tell the user where.
                item.State = RestoreState.Failed;
                Log(item.DisplayName + " didn't match after copying — left as " + Path.GetFileName(tmp) + ".");
                return new RestoreOutcome {
                    Success = false, WrittenPath = tmp,
                    Message = item.DisplayName + " was copied, but the copy didn't match the original, so it was left as " + tmp + " instead of being given the real name. The original is untouched in the Recycle Bin — you can try again." };
            }

            try
            {
                // The rename happens only after verification, so the real name only ever holds a
                // verified copy.
                File.Move(tmp, preferred);
            }
            catch (Exception ex)
            {
                item.State = RestoreState.Failed;
                return new RestoreOutcome {
                    Success = false, WrittenPath = tmp,
                    Message = $"{item.DisplayName} copied and verified, but couldn't be given its final name: {SecurityHelper.SanitizeError(ex)}. It's at {tmp}." };
            }

            item.State = RestoreState.Restored;
            Log("Verified " + item.DisplayName + " against the original.");
            return new RestoreOutcome {
                Success = true, WrittenPath = preferred,
                Message = string.Equals(final, safeName, StringComparison.Ordinal)
                    ? "Restored " + item.DisplayName + " — the copy matches the original."
                    : item.DisplayName + " already existed there, so the copy was saved as " + final + "."
                    };
        }

        private static RestoreOutcome Fail(string message) => new() { Success = false, Message = message };

        // MARK: - Internals

        private static Dictionary<char, int> SafeLetterMap() => RestoreDestinationGate.SafeLetterMap();

        private static IEnumerable<DriveInfo> SafeFixedDrives()
        {
            DriveInfo[] all;
            try { all = DriveInfo.GetDrives(); } catch { yield break; }
            foreach (var d in all)
            {
                bool ok = false;
                try { ok = d.DriveType == DriveType.Fixed && d.IsReady; } catch { }
                // A drive whose type or readiness throws is skipped rather than ending the whole
                // enumeration.
                if (ok) yield return d;
            }
        }

        private static bool SafeDirectoryExists(string p)
        { try { return Directory.Exists(p); } catch { return false; } }

        private sealed class FileRestoreSource : IRestoreSource
        {
            private readonly FileInfo _fi;
            public FileRestoreSource(FileInfo fi) => _fi = fi;
            public string Path => _fi.FullName;
            public bool Exists
            {
                get
                {
                    try
                    {
                        _fi.Refresh();
                        return _fi.Exists;
                    }
                    catch { return false; }
                }
            }
            public long Length
            {
                get
                {
                    try
                    {
                        return _fi.Length;
                    }
                    catch { return 0; }
                }
            }

            // SHA-256 of the first HeadHashBytes of the file; null if it can't be read or is empty.
            public string? ComputeHeadSha256()
            {
                try
                {
                    using var fs = new FileStream(_fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    var buf = new byte[HeadHashBytes];
                    var n = fs.Read(buf, 0, buf.Length);
                    // Null for an empty file as well, so an empty $R can never match a stored hash
                    // in RestoreCore.
                    return n <= 0 ? null : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(buf.AsSpan(0, n)));
                }
                catch { return null; }
            }
        }

        public string LastScanScopes { get; private set; } = "";
        public string LastScanRefusedScopes { get; private set; } = "";

        // MARK: - String formatting (byte)

        public static string FormatSize(long bytes)
        {
            // Decimal units of 1024; for example 1,572,864 bytes shows as "1.5 MB".
            if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
            if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):0.##} MB";
            if (bytes >= 1024L) return $"{bytes / 1024.0:0.##} KB";
            return $"{bytes} B";
        }
    }
}
