using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TelneVia.Services;

/// <summary>
/// Turns the emulators found by the scanner into concrete executable paths. Every step swallows its
/// own failure and clears the completeness flag instead of throwing.
/// </summary>
internal static class EmulatorExePaths
{
    /// <summary>How many folder levels below a search root are searched for files.</summary>
    internal const int FolderDepth = 2;

    /// <summary>Longest path that is accepted as a candidate.</summary>
    internal const int MaxPathLength = 512;

    /// <summary>
    /// This access right is enough to query the image name, and it is granted for more processes
    /// than full query access.
    /// </summary>
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);

    /// <summary>
    /// Matched by folder name only, case-insensitively, whatever the parent is. For example,
    /// "D:\Games\Programs" counts as shared.
    /// </summary>
    private static readonly string[] SharedFolderNames =
        ["Program Files", "Program Files (x86)", "ProgramData", "AppData", "Local", "LocalLow", "Roaming", "Programs", "Users", "Windows"];

    /// <summary>Executable names of the supported emulators and their engines.</summary>
    internal static readonly string[] Programs =
        ["AndroidEmulatorEn.exe", "AndroidEmulatorEx.exe", "aow_exe.exe",
         "HD-Player.exe", "BlueStacks.exe", "dnplayer.exe", "LdVBoxHeadless.exe",
         "Nox.exe", "NoxVMHandle.exe", "MEmu.exe", "MEmuHeadless.exe",
         "MuMuPlayer.exe", "MuMuVMMHeadless.exe", "QemuSystemX86_64.exe"];

    /// <summary>True for a drive root, a folder with one of the shared folder
    /// names, or a folder directly under "<c>Users</c>". Such a folder is
    /// never searched.</summary>
    private static bool IsShared(string folder)
    {
        // A drive root such as "C:\" has no parent, so it is treated as shared.
        var parent = Path.GetDirectoryName(folder);
        if (parent is null)
            return true;
        if (SharedFolderNames.Contains(Path.GetFileName(folder), StringComparer.OrdinalIgnoreCase))
            return true;
        // This stops a registry value that points at a user's profile folder from turning the
        // whole profile into a search root.
        return string.Equals(Path.GetFileName(parent), "Users", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The folders to search for one emulator: its own folder, then
    /// its parent. Empty when the folder is not fully qualified or is a
    /// shared folder; the parent is left out when it is shared.</summary>
    internal static List<string> SearchRoots(string detectedFolder)
    {
        var roots = new List<string>();
        if (string.IsNullOrWhiteSpace(detectedFolder))
            return roots;

        string full;
        try
        {
            if (!Path.IsPathFullyQualified(detectedFolder))
                return roots;
            // The trailing separator is trimmed so that IsShared and GetDirectoryName see the
            // folder itself rather than an empty last segment.
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(detectedFolder));
        }
        catch
        {
            // The registry value is data, not a path.
            return roots;
        }
        if (IsShared(full))
            return roots;

        roots.Add(full);
        var parent = Path.GetDirectoryName(full);
        // The parent is searched because the scanner may record a subfolder, such as one taken
        // from DisplayIcon, while the executables sit beside it.
        if (!string.IsNullOrEmpty(parent) && !IsShared(parent))
            roots.Add(parent);
        return roots;
    }

    /// <summary>Keeps only the well-formed paths whose file name is one of the
    /// names, without duplicates, in rank order.</summary>
    internal static List<string> Select(IEnumerable<string> names, IEnumerable<string> candidates)
    {
        var expected = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<string>();

        foreach (var raw in candidates)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            string path;
            try
            {
                if (!Path.IsPathFullyQualified(raw))
                    continue;
                // Normalising before the checks lets "C:\a\..\b\x.exe" and "C:\b\x.exe" dedupe as
                // one path.
                path = Path.GetFullPath(raw);
            }
            catch
            {
                // Not a path, not a candidate.
                continue;
            }

            // The length is measured after normalisation, so the limit applies to the canonical
            // path.
            if (path.Length > MaxPathLength)
                continue;
            if (!expected.Contains(Path.GetFileName(path)))
                continue;
            // Duplicates are compared case-insensitively, and only the first one keeps its place.
            // This is why running paths, added first, outrank installed ones.
            if (!seen.Add(path))
                continue;
            kept.Add(path);
        }
        return kept;
    }

    /// <summary>Every existing path for the names, running processes first,
    /// then installed folders. Complete only when every source was read to
    /// the end.</summary>
    internal static Found Find(IEnumerable<string> names)
    {
        // The names are materialised once because they are enumerated in three separate passes.
        var nameList = names.ToList();
        var raw = new List<string>();
        var ok = true;

        try
        {
            raw.AddRange(RunningImagePaths(nameList, ref ok));
        }
        catch
        {
            ok = false;
        }

        try
        {
            raw.AddRange(InstalledPaths(nameList, ref ok));
        }
        catch
        {
            ok = false;
        }

        try
        {
            // The existence check runs last, so a path from a process that has since exited is
            // dropped. A failure here returns no paths and marks the result incomplete.
            var paths = Select(nameList, raw).Where(File.Exists).ToList();
            return new Found(paths, ok);
        }
        catch
        {
            return new Found([], false);
        }
    }

    /// <summary>Image paths of the running processes with one of the names.
    /// A process whose path can not be read is skipped.</summary>
    private static List<string> RunningImagePaths(List<string> names, ref bool complete)
    {
        var paths = new List<string>();
        foreach (var name in names)
        {
            // This starts empty so that the finally block has nothing to dispose if the lookup
            // throws.
            var procs = Array.Empty<Process>();
            try
            {
                // GetProcessesByName expects the name without ".exe".
                procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name));
                foreach (var p in procs)
                    if (ImagePath(p.Id) is { } path) paths.Add(path); else complete = false;
            }
            catch
            {
                // This exe could not be enumerated, but the others still will be.
                complete = false;
            }
            finally
            {
                foreach (var p in procs)
                    p.Dispose();
            }
        }
        return paths;
    }

    /// <summary>
    /// Searches each detected emulator's roots for every name, down to FolderDepth levels.
    /// </summary>
    private static List<string> InstalledPaths(List<string> names, ref bool complete)
    {
        var paths = new List<string>();

        // files only, and no reparse point or symbolic link is followed
        // into.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = FolderDepth,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        // This rescans the registry and disk on every call, and its completeness folds into the
        // result.
        var detected = EmulatorScanner.Scan(out var scanComplete);
        if (!scanComplete)
            complete = false;

        foreach (var emulator in detected)
        {
            if (!emulator.IsDetected || string.IsNullOrEmpty(emulator.Path))
                continue;
            foreach (var root in SearchRoots(emulator.Path))
            {
                if (!Directory.Exists(root))
                    continue;
                foreach (var name in names)
                {
                    try
                    {
                        // EnumerateFiles is lazy, so access errors surface inside AddRange and are
                        // caught here for this name only.
                        paths.AddRange(Directory.EnumerateFiles(root, name, options));
                    }
                    catch
                    {
                        complete = false;
                    }
                }
            }
        }
        return paths;
    }

    internal static string? ImagePath(int pid)
    {
        // Opening the process may be denied, and one failure must not end
        // the list.
        var h = IntPtr.Zero;
        try
        {
            h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (h == IntPtr.Zero)
                return null;
            // Size is passed in as the buffer capacity in characters. On success it holds the
            // written length, which excludes the terminator.
            var sb = new StringBuilder(1024);
            var size = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (h != IntPtr.Zero)
            {
                try
                {
                    CloseHandle(h);
                }
                catch
                {
                }
            }
        }
    }

    /// <param name="Paths">Files that exist, named by the emulator or engine
    /// executable, in the order they should be tried.</param>
    /// <param name="Complete">True when every running process and every
    /// installed folder that could have held one was read.</param>
    internal readonly record struct Found(List<string> Paths, bool Complete);
}
