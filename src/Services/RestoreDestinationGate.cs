using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32.SafeHandles;

namespace TelneVia.Services;

/// <summary>
/// Decides whether the folder someone has chosen to restore into is somewhere
/// TelneVia will write. The rule is "not on the physical disk the original
/// lives on", plus a handful of places that are never a sensible destination.
/// Kept apart from the view so the rule can be tested without putting a dialog
/// on screen.
/// </summary>
internal static class RestoreDestinationGate
{
    /// <summary>What the destination is, and what the restore is allowed to make of that.</summary>
    /// <param name="Ok">True when the folder may be written as it stands; false when it may not be.</param>
    /// <param name="Reason">
    ///   A sentence that says what the problem is and what to do about it instead, in the
    ///   words the rest of the app uses. Empty when <see cref="Ok"/> is true.
    /// </param>
    /// <param name="FullPath">
    ///   The folder the restore should be handed — never the path the person typed. Relative
    ///   paths, doubled separators, <c>.</c>, <c>..</c> and reparse points are all resolved
    ///   away first. Whatever is returned here is what was checked, so it is also what the
    ///   restore step should be handed — resolving one string and writing to another is
    ///   how a gate like this ends up protecting nothing.
    /// </param>
    /// <param name="DestinationDisk">
    ///   The physical disk that destination lives on, resolved from the same letter map as
    ///   the file being restored. Carried out rather than re-derived because the decision is
    ///   about the <b>disk</b>, not the drive letter: two drive letters can be one disk.
    ///   <c>-1</c> when it could not be said.
    /// </param>
    internal readonly record struct Result(bool Ok, string Reason, string FullPath, int DestinationDisk);

    // Verbatim and device-namespace form of the path, accepted by Win32.
    private const string LongPathPrefix = @"\\?\";
    /// <summary>
    /// Same prefix with UNC after it, so it has to be tested before the shorter prefix or a network
    /// target would come back as "UNC\server\share".
    /// </summary>
    private const string LongUncPrefix = @"\\?\UNC\";
    // Lets CreateFile open a folder rather than only a file.
    private const uint FileFlagBackupSemantics = 0x02000000;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(
        string lpFileName, uint dwDesiredAccess, FileShare dwShareMode, nint lpSecurityAttributes,
        FileMode dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(
        nint hFile, System.Text.StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);

    /// <param name="sourceDiskNumber">The physical disk the file being restored lives on, or -1.</param>
    /// <param name="letterMap">The drive-letter map the file's own disk was resolved from.</param>
    public static Result Check(
        string destinationFolder, int sourceDiskNumber, IReadOnlyDictionary<char, int> letterMap)
    {
        // Every refusal carries an empty path and disk -1, so a caller that ignores Ok still has
        // nothing it could write to.
        static Result No(string reason) => new(false, reason, "", -1);

        // Null, empty and whitespace-only input are refused before GetFullPath, which would
        // otherwise throw or resolve them against the current directory.
        if (string.IsNullOrWhiteSpace(destinationFolder))
            return No("Choose a folder to restore into.");

        // Resolved before any of the rules below see the string, because they
        // all assume an absolute, normalised path — and because the value that
        // comes back out is the one that gets written.
        string full;
        try { full = Path.GetFullPath(destinationFolder); }
        catch { return No("We couldn't make sense of that folder. Pick another one."); }

        // Only a folder that exists can be opened for its final path. One that doesn't exist keeps
        // the GetFullPath form and is refused by the existence test at the end.
        if (Directory.Exists(full))
        {
            var actual = TryResolveFinalPath(full);
            if (actual is null)
                // Not a weaker check in its place — an unresolvable folder is refused,
                // for the same reason an unresolvable disk is.
                return No("We couldn't confirm where that folder really is on disk, "
                    + "so we won't write there. Pick another folder.");
            // From here on every rule, and the returned FullPath, works on the resolved target, so
            // a junction pointing at the source disk is judged by where it lands.
            full = actual;
        }

        // A UNC path has no drive letter to look up.
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            return No("We only restore to a folder on a local drive. A network path "
                + "can't be checked against the disk we read from.");

        // For "D:\Restore" this gives "D:\". An empty result is refused rather than guessed.
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root))
            return No("We couldn't work out which drive that folder is on. Pick another one.");

        // It has to be a folder, which means it has to be *in* a drive, not the
        // drive itself.
        if (string.Equals(full.TrimEnd('\\'), root.TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase))
            return No("Pick a folder rather than the top of a drive.");

        // The letter map is keyed on upper-case letters, so "d:\x" and "D:\x" look up the same
        // disk.
        var driveLetter = char.ToUpperInvariant(root[0]);

        // Resolved from the same letter map the file being restored was.
        var destinationDisk = letterMap != null && letterMap.TryGetValue(driveLetter, out var disk) ? disk : -1;
        // Refusal covers both an unknown disk on either side and the same disk. With -1 on either
        // side the message is about identification, not sameness.
        if (!StorageHealthService.CanRestoreAcross(sourceDiskNumber, destinationDisk))
            return No(destinationDisk < 0 || sourceDiskNumber < 0
                ? "We couldn't work out which physical disk that folder is on, so we won't "
                  + "write there. Windows didn't give us a partition map for it. Pick a "
                  + "folder on a drive we can identify."
                : "That folder is on the same physical disk as the file you're restoring. "
                  + "Writing there can land on the very blocks we just read from. Pick a "
                  + "folder on a different drive — an external one is ideal.");

        // A plain substring match, so any path containing "$Recycle.Bin" in any casing is refused,
        // wherever in the path it appears.
        if (full.IndexOf("$Recycle.Bin", StringComparison.OrdinalIgnoreCase) >= 0)
            return No("That folder is inside a Recycle Bin. Pick somewhere you can "
                + "actually open the file.");

        // Writing the restored file into a protected folder would hand back something
        // Windows or a program needs.
        foreach (var protectedRoot in ProtectedDestinations())
        {
            // Skips folders that couldn't be looked up and come back as "". An empty root would
            // otherwise need IsPathInside to handle it.
            if (string.IsNullOrEmpty(protectedRoot)) continue;
            if (!WindowsSecurity.IsPathInside(full, protectedRoot)) continue;
            // Generic on purpose. Naming the folder this app keeps its own data in
            // teaches someone exactly where to aim it, so the reason says what
            // the rule is without echoing the path back.
            return No("That folder belongs to Windows or to an installed program. "
                + "Pick somewhere in your own files.");
        }

        // Checked last, after the final-path step has run, so a folder removed between the two
        // calls is still refused rather than returned as Ok.
        if (!Directory.Exists(full))
            return No("That folder isn't there any more. Pick another one.");

        return new Result(true, "", full, destinationDisk);
    }

    /// <summary>
    /// The path the filesystem actually resolves, symlinks and reparse
    /// points included — or null when it can't.
    /// </summary>
    /// <remarks>
    /// <c>Path.GetFullPath</c> does not follow reparse points, so a folder that is a
    /// junction to another drive would be judged by the drive its own name is on while
    /// the write lands somewhere else.
    /// </remarks>
    private static string? TryResolveFinalPath(string directory)
    {
        // Access 0 with every share mode asks only to query the object, so the open doesn't block
        // or get blocked by others using the folder.
        using var handle = CreateFileW(
            directory, 0,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            IntPtr.Zero, FileMode.Open, FileFlagBackupSemantics, IntPtr.Zero);

        // A failed open falls through to null, and the caller refuses the folder.
        if (handle is null || handle.IsInvalid)
        {
            handle?.Dispose();
            return null;
        }

        try
        {
            var buffer = new System.Text.StringBuilder(1024);
            var length = GetFinalPathNameByHandleW(handle.DangerousGetHandle(), buffer, (uint)buffer.Capacity, 0);
            // A return of 0 is a failure. A value at or above the buffer size is the length the
            // path needs, so the buffer holds nothing complete and the result is treated as
            // unresolved.
            if (length == 0 || length >= buffer.Capacity) return null;

            var path = buffer.ToString();
            // "\\?\UNC\server\share" becomes "\\server\share", which the UNC rule in Check then
            // refuses.
            if (path.StartsWith(LongUncPrefix, StringComparison.OrdinalIgnoreCase))
                return @"\\" + path[LongUncPrefix.Length..];
            // "\\?\D:\Restore" becomes "D:\Restore", so GetPathRoot and the drive-letter lookup
            // see an ordinary drive path.
            if (path.StartsWith(LongPathPrefix, StringComparison.Ordinal))
                return path[LongPathPrefix.Length..];
            return path;
        }
        catch
        {
            // Unresolved, not waved through on the raw string.
            return null;
        }
        finally
        {
            handle.Dispose();
        }
    }

    /// <summary>
    /// The drive-letter map to resolve the destination against. Degrades to an empty
    /// map rather than throwing from the Save-dialog path: an empty map already resolves
    /// to "couldn't work it out" rather than to "proceed".
    /// </summary>
    public static Dictionary<char, int> SafeLetterMap()
    {
        // Any exception becomes an empty map. Every letter then resolves to -1, which Check
        // refuses.
        try { return MainWindow.StorageHealth.MapLettersToDisks(); }
        catch { return new Dictionary<char, int>(); }
    }

    /// <summary>
    /// The places whose contents Windows or a program depends on: the Windows folder,
    /// both Program Files folders and this app's own protected data folder.
    /// </summary>
    internal static IEnumerable<string> ProtectedDestinations()
    {
        yield return SafeFolder(Environment.SpecialFolder.Windows);
        yield return SafeFolder(Environment.SpecialFolder.ProgramFiles);
        yield return SafeFolder(Environment.SpecialFolder.ProgramFilesX86);
        // Starts as "" so a failure to read the data root yields an entry that Check skips.
        var own = "";
        try { own = WindowsSecurity.ProtectedDataRoot; } catch { }
        yield return own;
    }

    /// <summary>
    /// A lookup that throws comes back as "", which Check skips.
    /// </summary>
    private static string SafeFolder(Environment.SpecialFolder folder)
    {
        try { return Environment.GetFolderPath(folder); } catch { return ""; }
    }
}
