/*
 * Runs vssadmin to list point-in-time snapshots, searches a fixed set of user folders inside each
 * snapshot's device root for file names containing a substring, and restores one chosen hit.
 * ListAsync produces the ShadowCopy list that SearchAsync walks, and SearchAsync builds the
 * ShadowFile records that RestoreAsync consumes. A restore is gated on the destination, streamed
 * into a partial file while hashing, verified, and only then renamed. The refusal tally is a small
 * shared object because the SafeWalk iterator cannot take a ref counter.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace TelneVia.Services;

/// <summary>
/// Recovery from point-in-time copies:
/// lists the snapshots reported by vssadmin, searches the user's folders inside each
/// \Device\HarddiskVolumeShadowCopyN root by file name, and restores a single file.
/// Restore streams hash+write off the UI thread, verifies the written copy, never overwrites an
/// existing file, and goes through the destination gate. Snapshot files are never deleted.
/// </summary>
internal sealed class ShadowCopyService
{
    /// <summary>
    /// Counts every file walked in one snapshot, not only matches. The 300,001st file sets capHit,
    /// and each later folder of that snapshot breaks on its first file.
    /// </summary>
    private const int MaxFilesPerSnapshot = 300_000;

    /// <summary>
    /// Raised synchronously by Log. Calls come after ConfigureAwait(false), so handlers may run on
    /// a thread-pool thread.
    /// </summary>
    public event Action<string>? OnLog;

    private void Log(string m) => OnLog?.Invoke(m);

    // ---------------------- LIST ----------------------

    public async Task<ShadowListing> ListAsync(CancellationToken ct = default)
    {
        var found = new List<ShadowCopy>();
        try
        {
            var psi = new ProcessStartInfo(WindowsSecurity.SystemExecutable("vssadmin.exe"))
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true
            };
            // Each argument is added separately, so no command-line quoting is built by hand.
            psi.ArgumentList.Add("list");
            psi.ArgumentList.Add("shadows");

            using var proc = Process.Start(psi);
            if (proc is null)
                return ShadowListing.Failed();

            // Both pipes are drained concurrently before waiting for exit, so neither redirected
            // buffer can fill and stall vssadmin.
            var outTask = proc.StandardOutput.ReadToEndAsync(ct);
            var errTask = proc.StandardError.ReadToEndAsync(ct);
            await Task.WhenAll(outTask, errTask).ConfigureAwait(false);
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);

            // A non-zero exit is reported as Failed, which stays distinct from the NoSnapshots
            // outcome below.
            if (proc.ExitCode != 0)
            {
                Log($"Could not list point-in-time copies (vssadmin exit {proc.ExitCode}).");
                return ShadowListing.Failed();
            }

            var stdout = outTask.Result;
            // These pending values carry fields printed on earlier lines of a snapshot block
            // forward to its device line.
            DateTime? pendingCreated = null;
            string pendingVolume = "";
            foreach (var rawLine in stdout.Split('\n'))
            {
                var line = rawLine.Trim();
                // The match is case-sensitive, so only a lowercase "creation time:" label is
                // recognised.
                var created = Regex.Match(line, @"creation time:\s*(.+)$");
                if (created.Success)
                {
                    var raw = created.Groups[1].Value.Trim();
                    // Parsed with the current culture. An unparsable time becomes null and later
                    // sorts as DateTime.MinValue, i.e. oldest.
                    pendingCreated = DateTime.TryParse(raw,
                        System.Globalization.CultureInfo.CurrentCulture,
                        System.Globalization.DateTimeStyles.None, out var ct1)
                        ? ct1.ToUniversalTime() : null;
                    pendingVolume = "";
                    continue;
                }
                if (Regex.IsMatch(line, @"Shadow Copy ID:"))
                {
                    pendingVolume = "";
                    continue;
                }
                // Takes the drive letter from text like "(c:)" and upper-cases it to "C".
                var vol = Regex.Match(line, @"Original Volume:.*?\(([A-Za-z]):\)");
                if (vol.Success) { pendingVolume = vol.Groups[1].Value.ToUpperInvariant(); continue; }

                var dev = Regex.Match(line, @"(\\\\\?\\GLOBALROOT\\Device\\HarddiskVolumeShadowCopy\d+)");
                if (dev.Success)
                {
                    // The creation time is not reset after a device line, so it stays in effect
                    // until the next creation-time line replaces it.
                    found.Add(new ShadowCopy(dev.Groups[1].Value, pendingVolume, pendingCreated));
                    // Cleared so a later block without an Original Volume line does not inherit
                    // this letter.
                    pendingVolume = "";
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Log(SecurityHelper.SanitizeError(ex)); return ShadowListing.Failed(); }

        // Newest snapshot first.
        List<ShadowCopy> sorted = found.OrderByDescending(s => s.CreatedUtc ?? DateTime.MinValue).ToList();
        // An empty list is reported as NoSnapshots rather than Failed, so the caller can tell "no
        // snapshots" from "could not ask".
        return new ShadowListing(sorted.Count > 0 ? ShadowListOutcome.Ok : ShadowListOutcome.NoSnapshots, sorted);
    }

    // ---------------------- SEARCH ----------------------

    /// <summary>
    /// Find files in every readable snapshot whose name contains <paramref name="query"/>,
    /// walking only the user's folders under that snapshot's own device root.
    /// <paramref name="query"/> is a plain substring (no wildcards).
    /// </summary>
    public async Task<ShadowSearchResult> SearchAsync(string query,
        IReadOnlyList<ShadowCopy> snapshots, CancellationToken ct = default)
    {
        var hits = new List<ShadowFile>();
        var folders = new List<string>();
        bool capHit = false;
        var refused = new RefusalCount();

        // With a blank query or no snapshots nothing is walked and an empty, uncapped result is
        // returned.
        if (string.IsNullOrWhiteSpace(query) || snapshots.Count == 0)
            return new ShadowSearchResult(hits, folders, false, 0);

        // Keyed by the volume-qualified relative path, so when several snapshots hold the same
        // path only the first snapshot in the given order yields a hit.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);          // per snapshot+rel path
        // Ensures each folder label is reported once even though every snapshot is walked.
        var walked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);        // folder-source names

        // Heavy recursive NTFS enumeration off the UI thread; abort cleanly on cancel.
        await Task.Run(() =>
        {
            foreach (var snap in snapshots)
            {
                ct.ThrowIfCancellationRequested();
                
                int snapFiles = 0;
                foreach (var rel in UserFolderSuffixes())
                {
                    ct.ThrowIfCancellationRequested();
                    // For example, the device root plus "\" plus "Users\name\Documents".
                    var snapRoot = snap.DeviceObject + @"\" + rel;
                    if (!SafeDirectoryExists(snapRoot)) continue;
                    if (walked.Add(rel))
                    {
                        // Keeps the last path segment, e.g. "Documents".
                        var label = rel[(rel.LastIndexOf('\\') + 1)..];
                        if (label.Length > 0) folders.Add(label);
                    }

                    foreach (var full in SafeWalk(snapRoot, ct, refused))
                    {
                        if (++snapFiles > MaxFilesPerSnapshot) { capHit = true; break; }
                        string name = Path.GetFileName(full);
                        // Case-insensitive substring test: query "rep" matches "Report.docx".
                        if (name.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;

                        var rootPrefix = snap.DeviceObject;
                        // Strips the device root, e.g. "...ShadowCopy3\Users\name\a.txt" becomes
                        // "Users\name\a.txt".
                        string cRel = full[rootPrefix.Length..].TrimStart('\\');
                        // With ForVolume "C" this gives "C:\Users\name\a.txt". Without a letter
                        // the bare relative path is used.
                        string cLabel = string.IsNullOrEmpty(snap.ForVolume) ? cRel : snap.ForVolume + @":\" + cRel;
                        if (!seen.Add(cLabel)) continue;

                        try
                        {
                            var fi = new FileInfo(full);
                            if (!fi.Exists) continue;
                            hits.Add(new ShadowFile(full, cLabel, name,
                                fi.Length, fi.LastWriteTimeUtc, snap.CreatedUtc, snap.Age));
                        }
                        catch { /* vanished between enumerate and read */ }
                    }
                }
            }
        }, ct).ConfigureAwait(false);

        // Hits are ordered newest snapshot first, then by file name.
        var ordered = hits.OrderByDescending(h => h.SnapshotTakenUtc ?? DateTime.MinValue)
                          .ThenBy(h => h.Name).ToList();
        return new ShadowSearchResult(ordered, folders, capHit, refused.Value);
    }

    // ------------- RECOVER — previous versions -------------

    /// <summary>
    /// Recover ONE file out of a snapshot into <paramref name="destinationFolder"/>.
    /// The destination gate decides whether the folder is acceptable, given the volume the
    /// file originally came from.
    /// </summary>
    public async Task<(bool ok, string reason, string? savedPath)> RestoreAsync(
        ShadowFile file, string destinationFolder, CancellationToken ct = default)
    {
        try
        {
            var dest = await Task.Run(() =>
            {
                // Stays -1 when the origin letter is absent from the current drive map.
                int originVolume = -1;
                Dictionary<char, int> vols;
                // If the letter map cannot be read, an empty map is passed, and the gate decides
                // with no known volumes.
                try { vols = RestoreDestinationGate.SafeLetterMap(); }
                catch { vols = new Dictionary<char, int>(); }
                // The first character of OriginalPath is treated as a drive letter, e.g. "C:\..."
                // becomes 'C'.
                if (file.OriginalPath.Length > 0 && vols.TryGetValue(char.ToUpperInvariant(file.OriginalPath[0]), out var ov))
                    originVolume = ov;   // origin letter resolved against the SAME current mapping.
                return RestoreDestinationGate.Check(destinationFolder, originVolume, vols);
            }, ct).ConfigureAwait(false);
            if (!dest.Ok) return (false, dest.Reason, null);


            // The name is sanitised with a fallback, a unique final path is chosen, and the data
            // is first written to a sibling ".brutal-partial" file.
            string name = DeepScanService.SanitizeFileName(file.Name, "recovered-file");
            string finalPath = DeepScanService.UniquePath(dest.FullPath, name);
            string partial = finalPath + ".brutal-partial";

            // An existing partial file is never replaced. The CreateNew open below would also
            // refuse it.
            if (File.Exists(partial))
                return (false, "A part-finished copy is already at " + Path.GetFileName(partial)
                    + ". Move or rename it and try again.", null);

            string sha;
            // ReadWrite sharing lets the source be opened even if another handle has it open for
            // writing.
            using (var src = new FileStream(file.SnapshotPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite))
            using (var dst = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var inc = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                // A 1 MiB buffer is used. The same bytes are hashed and written, so sha is the
                // hash of exactly what was read from the snapshot.
                var buf = new byte[1 << 20];
                int n;
                while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    inc.AppendData(buf, 0, n);
                    await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                }
                // Flushed to disk before the read-back check, so verification sees stored data.
                dst.Flush(flushToDisk: true);
                sha = Convert.ToHexString(inc.GetHashAndReset());
            }

            // Verify the written file read-back (its own hash == snapshot source).
            if (!SecurityHelper.VerifyFileHash(partial, sha))
            {
                // The unverified copy gets the final name plus ".brutal-unverified", made unique
                // so nothing existing is replaced.
                string kept = DeepScanService.UniquePath(dest.FullPath, Path.GetFileName(finalPath) + ".brutal-unverified");
                // If the rename fails, the file stays under its partial name and that path is
                // reported.
                try { File.Move(partial, kept); } catch { kept = partial; }
                return (false, "The copy did not match what we read from the snapshot, so it was kept as "
                    + Path.GetFileName(kept) + " rather than given the real name.", kept);
            }

            // This File.Move overload throws if the target exists. The catch below then reports
            // failure and leaves the partial file in place.
            File.Move(partial, finalPath);
            Log($"Restored one file from a snapshot ({DeepScanService.FormatSize(file.SizeBytes)}), verified.");
            return (true, $"Restored from the snapshot taken {file.SnapshotAge} and verified - the written file matches what the snapshot holds.", finalPath);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return (false, "Could not restore this file: " + SecurityHelper.SanitizeError(ex), null); }
    }

    // ---------------------- helpers ----------------------

    /// <summary>The user's folders relative to the profile drive ("Users\...").</summary>
    private static IEnumerable<string> UserFolderSuffixes()
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A profile path shorter than three characters yields no folders.
        if (string.IsNullOrEmpty(profile) || profile.Length < 3) yield break;
        // Drops the leading "C:\", e.g. "C:\Users\name" becomes "Users\name".
        string rel = profile[3..].TrimEnd('\\');
        foreach (var f in new[] { "Documents", "Desktop", "Pictures", "Videos", "Music", "Downloads" })
            yield return rel + @"\" + f;
    }

    /// <summary>
    /// Any exception is treated as the folder being absent.
    /// </summary>
    private static bool SafeDirectoryExists(string path)
    {
        try { return Directory.Exists(path); } catch { return false; }
    }

    /// <summary>Depth-first walk below <paramref name="root"/>. Refusals are COUNTED (never silent);
    /// an unreadable directory is skipped and reparse points are not followed.</summary>
    private static IEnumerable<string> SafeWalk(string root, CancellationToken ct, RefusalCount refused)
    {
        // An explicit stack replaces recursion. The last subdirectory pushed is visited first.
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            string dir = stack.Pop();
            string[] files;
            // If a directory cannot be listed, one refusal is counted and its subtree is not
            // visited.
            try { files = Directory.GetFiles(dir); }
            catch { refused.Value++; continue; }                       // unreadable dir: skip, don't descend
            // Files are yielded before subdirectories are listed, so a later listing failure still
            // leaves those files reported.
            foreach (var f in files) yield return f;

            string[] subs;
            try { subs = Directory.GetDirectories(dir); }
            catch { refused.Value++; continue; }
            foreach (var s in subs)
            {
                // Reparse points are skipped without counting a refusal. Only a failure to read
                // the attributes is counted.
                try { if ((new DirectoryInfo(s).Attributes & FileAttributes.ReparsePoint) != 0) continue; }
                catch { refused.Value++; continue; }
                stack.Push(s);
            }
        }
    }

    /// <summary>Mutable counter shared with the iterator (refusal tally).</summary>
    private sealed class RefusalCount { public int Value; }
}
