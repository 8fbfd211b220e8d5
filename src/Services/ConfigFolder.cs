using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace TelneVia.Services;

/// <summary>
/// The only route through which the app changes the user's SETTINGS folder: the config write,
/// the purge, and the settings read.
///
/// Every step runs on handles. The folder is opened with FILE_FLAG_BACKUP_SEMANTICS and
/// FILE_FLAG_OPEN_REPARSE_POINT and no delete share, so once it is open it cannot be renamed out
/// of place, and it is refused unless it is a plain directory whose final path is the path asked
/// for. A file is opened or created with NtCreateFile relative to that handle, so no path is
/// re-resolved and a reparse point under the name is opened as itself and refused. A replacement
/// is written under a name of its own and renamed over the target through the same folder handle.
/// Where the original's security descriptor cannot be carried over, the write is refused rather
/// than landing without the user's owner or ACL. Reads strip the BOM
/// (detectEncodingFromByteOrderMarks) and writes are UTF-8 without one.
/// </summary>
internal static class ConfigFolder
{
    internal enum Outcome
    {
        CouldNotRead,
        NotFound,
        NotPlainFolder,
        NotPlainFile,
        Unchanged,
        CouldNotWrite,
        Written,
        Read,
        TooLarge,
        CouldNotKeepPermissions,
    }

    /// <summary>
    /// Upper bound on the settings file's size in bytes; a larger file is answered TooLarge before
    /// anything is read, so 4 * 1024 * 1024 = 4,194,304 bytes is the most ever loaded into memory.
    /// </summary>
    internal const int MaxBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Per-thread hook inside Replace: it is called with "written" and "security", and returning
    /// false there takes the failure path, so the temp file is deleted and the target keeps its old
    /// content.
    /// </summary>
    [ThreadStatic] internal static Func<string, bool>? FailPoint;

    // What OpenFolder answers together with a handle; callers go by the handle.
    private const Outcome Opened = (Outcome)100;

    // ---- Win32 / NT declarations -------------------------------------------------------

    private const uint FileListDirectory = 0x0001, FileTraverse = 0x0020, FileReadAttributes = 0x0080,
        Delete_ = 0x00010000, ReadControl = 0x00020000, WriteDac = 0x00040000, WriteOwner = 0x00080000,
        Synchronize = 0x00100000, FileGenericRead = 0x00120089, FileGenericWrite = 0x00120116;

    private const uint FileShareRead = 1, FileShareWrite = 2, FileShareDelete = 4;
    private const uint OpenExisting = 3;
    private const uint FileFlagBackupSemantics = 0x02000000, FileFlagOpenReparsePoint = 0x00200000;
    private const uint FileAttributeDirectory = 0x00000010, FileAttributeReparsePoint = 0x00000400,
        FileAttributeNormal = 0x00000080;
    private const uint FileOpen = 1, FileCreate = 2, FileNonDirectoryFile = 0x00000040,
        FileSynchronousIoNonAlert = 0x00000020, FileOpenReparsePointOption = 0x00200000;
    private const uint ObjCaseInsensitive = 0x00000040;
    private const int FileDispositionInfoClass = 4, FileRenameInformationClass = 10;
    private const int SeFileObject = 1;
    private const uint OwnerSecurityInformation = 0x00000001, GroupSecurityInformation = 0x00000002,
        DaclSecurityInformation = 0x00000004, LabelSecurityInformation = 0x00000010;
    private const ushort SeDaclAutoInheritReq = 0x0100, SeSaclAutoInheritReq = 0x0200;
    private const int ErrorInvalidOwner = 1307;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        nint lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

    [DllImport("ntdll.dll")]
    private static extern int NtCreateFile(out SafeFileHandle FileHandle, uint DesiredAccess,
        ref ObjectAttributes ObjectAttributes, out IoStatusBlock IoStatusBlock, nint AllocationSize,
        uint FileAttributes, uint ShareAccess, uint CreateDisposition, uint CreateOptions, nint EaBuffer,
        uint EaLength);

    [DllImport("ntdll.dll")]
    private static extern int NtSetInformationFile(SafeFileHandle FileHandle, out IoStatusBlock IoStatusBlock,
        nint FileInformation, uint Length, int FileInformationClass);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle hFile, out ByHandleFileInformation lpFileInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle hFile, int FileInformationClass,
        nint lpFileInformation, uint dwBufferSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FlushFileBuffers(SafeFileHandle hFile);

    // The final path the handle names now, by identity rather than by name.
    [DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle hFile, System.Text.StringBuilder lpszFilePath,
        uint cchFilePath, uint dwFlags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint GetLongPathNameW(string lpszShortPath, System.Text.StringBuilder lpszLongPath,
        uint cchBuffer);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern uint GetSecurityInfo(SafeFileHandle handle, int ObjectType, uint SecurityInfo,
        out nint ppsidOwner, out nint ppsidGroup, out nint ppDacl, out nint ppSacl, out nint ppSecurityDescriptor);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetSecurityDescriptorControl(nint pSecurityDescriptor,
        ushort ControlBitsOfInterest, ushort ControlBitsToSet);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetKernelObjectSecurity(SafeFileHandle Handle, uint SecurityInformation,
        nint SecurityDescriptor);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    /// <summary>Rewrite the existing file with <paramref name="edit"/> applied to its text. Null = leave it.</summary>
    internal static Outcome Rewrite(string directory, string fileName, Func<string, string?> edit)
    {
        // The name is checked before any handle is opened, so a path or a traversal never reaches
        // NtCreateFile.
        if (!IsPlainName(fileName)) return Outcome.NotPlainFile;
        var (opened, folder) = OpenFolder(directory);
        if (folder == null) return opened;
        using (folder)
        {
            // The security copy is read from the file that is being replaced, so the rewrite keeps
            // that file's owner and ACL.
            var (read, text, security) = ReadExisting(folder, fileName);
            // Every return below leaves through this using, so the copied descriptor is freed on
            // each path, success or failure.
            using (security)
            {
                if (read != Outcome.Read) return read;
                string? edited;
                // An edit that throws counts as a failed write, and the file is left as it was.
                try { edited = edit(text!); } catch { return Outcome.CouldNotWrite; }
                // A null edit means nothing is written; the file's contents and timestamps stay as
                // they are.
                if (edited == null) return Outcome.Unchanged;
                return Replace(folder, fileName, edited, security);
            }
        }
    }

    internal static Outcome Write(string directory, string fileName, string text)
    {
        if (!IsPlainName(fileName)) return Outcome.NotPlainFile;
        var (opened, folder) = OpenFolder(directory);
        if (folder == null) return opened;
        using (folder)
        {
            var (check, _, security) = ReadExisting(folder, fileName);
            using (security)
            {
                // A missing file is allowed here and gets created, but a file that is not plain,
                // is too large or can't be read stops the write.
                if (check != Outcome.Read && check != Outcome.NotFound) return check;
                // A new file gets no descriptor to copy, so it takes the folder's inherited
                // permissions.
                return Replace(folder, fileName, text, check == Outcome.Read ? security : null);
            }
        }
    }

    internal static (Outcome Result, string? Text) ReadText(string directory, string fileName)
    {
        if (!IsPlainName(fileName)) return (Outcome.NotPlainFile, null);
        var (opened, folder) = OpenFolder(directory);
        if (folder == null) return (opened, null);
        using (folder)
        {
            var (result, text, security) = ReadExisting(folder, fileName);
            // Only the text is returned, so the descriptor copy is dropped right away.
            security?.Dispose();
            return (result, result == Outcome.Read ? text : null);
        }
    }

    internal static Outcome Delete(string directory, string fileName)
    {
        if (!IsPlainName(fileName)) return Outcome.NotPlainFile;
        var (opened, folder) = OpenFolder(directory);
        if (folder == null) return opened;
        using (folder)
        {
            // Only read-attributes and delete access are asked for, with full sharing, so a file
            // another process has open can still be marked for deletion.
            var reopened = OpenRelative(folder, fileName, FileReadAttributes | Delete_, FileShareRead | FileShareWrite | FileShareDelete, FileOpen, out var file);
            // NotFound and the other refusals from the open are passed on unchanged; the delete is
            // only tried on a handle that opened.
            if (reopened != Outcome.Read || file == null) return reopened;
            using (file)
                return DeleteByHandle(file) ? Outcome.Written : Outcome.CouldNotWrite;
        }
    }

    internal static Outcome Probe(string directory, string fileName)
        => ReadText(directory, fileName).Result;

    // One OPEN_EXISTING directory handle, checked as a plain folder and closed again.
    internal static Outcome CheckFolder(string directory)
    {
        var (outcome, handle) = OpenFolder(directory);
        if (handle == null) return outcome;
        using (handle) return Outcome.Read;
    }

    /// <summary>Only a plain name: no traversal, no path.</summary>
    internal static bool IsPlainName(string name)
        => !string.IsNullOrEmpty(name)
           && name != "." && name != ".."
           && name.IndexOfAny(new[] { '\\', '/', ':' }) < 0
           && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    private static (Outcome Result, SafeFileHandle? Handle) OpenFolder(string directory)
    {
        string full;
        // GetFullPath throws on a malformed path, and that is answered as CouldNotRead.
        try { full = Path.GetFullPath(directory); } catch { return (Outcome.CouldNotRead, null); }
        // Drive-relative and network paths are refused up front.
        if (!Path.IsPathFullyQualified(full) || full.StartsWith("\\\\", StringComparison.Ordinal))
            return (Outcome.NotPlainFolder, null);

        // Open-reparse-point means a junction or symlink at this path opens as itself, and
        // FolderVerdict then refuses it. Leaving out the delete share keeps the folder from being
        // renamed while the handle is held.
        var handle = CreateFileW(full,
            FileListDirectory | FileTraverse | FileReadAttributes | Synchronize,
            FileShareRead | FileShareWrite, nint.Zero, OpenExisting,
            FileFlagBackupSemantics | FileFlagOpenReparsePoint, nint.Zero);
        if (handle.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();
            // Win32 errors 2 and 3 (file not found, path not found) both mean the folder is
            // absent.
            return ((error == 2 || error == 3) ? Outcome.NotFound : Outcome.CouldNotRead, null);
        }
        try
        {
            if (!GetFileInformationByHandle(handle, out var info))
            {
                handle.Dispose();
                return (Outcome.CouldNotRead, null);
            }

            // The final path is compared with the long form of the path asked for, so an 8.3 short
            // name isn't refused by mistake.
            var verdict = FolderVerdict(info.dwFileAttributes, FinalPath(handle), LongPath(full));
            if (verdict != Outcome.Read)
            {
                handle.Dispose();
                return (verdict, null);
            }

            // On success the outcome is the private Opened marker; callers check whether the
            // handle is null and ignore this value.
            return (Opened, handle);
        }
        catch
        {
            handle.Dispose();
            return (Outcome.CouldNotRead, null);
        }
    }

    /// <summary>
    /// The by-handle judgment a directory open has to pass, as a function so a seam can
    /// drive it: a plain directory, not a reparse point, whose final path names the directory
    /// that was asked for. A final path that cannot be read is refused rather than trusting
    /// the open path.
    /// </summary>
    internal static Outcome FolderVerdict(uint attributes, string? finalPath, string expectedPath)
    {
        // The attributes are checked first, so a reparse point is refused even when its final path
        // would match.
        if ((attributes & FileAttributeDirectory) == 0 || (attributes & FileAttributeReparsePoint) != 0)
            return Outcome.NotPlainFolder;
        if (finalPath == null) return Outcome.CouldNotRead;
        // Trailing separators are trimmed so that "C:\x\" and "C:\x" compare equal, and a drive
        // root like "C:\" is compared as "C:".
        var final = finalPath.TrimEnd('\\');
        var expected = expectedPath.TrimEnd('\\');
        if (!string.Equals(final, expected, StringComparison.OrdinalIgnoreCase))
            return Outcome.NotPlainFolder;
        return Outcome.Read;
    }

    private static (Outcome Result, string? Text, SecurityCopy? Security) ReadExisting(SafeFileHandle dir, string fileName)
    {
        // Only read sharing is granted, so no other process can write to the file while it is
        // being read and its descriptor copied.
        var opened = OpenRelative(dir, fileName, FileGenericRead, FileShareRead, FileOpen, out var file);
        if (opened != Outcome.Read || file == null) return (opened, null, null);

        using (file)
        {
            if (!GetFileInformationByHandle(file, out var info)) return (Outcome.CouldNotRead, null, null);
            // A file with more than one hard link is refused, because renaming over it would cut
            // it off from the other names that point to the same data.
            if ((info.dwFileAttributes & (FileAttributeDirectory | FileAttributeReparsePoint)) != 0
                || info.nNumberOfLinks != 1)
                return (Outcome.NotPlainFile, null, null);
            // The size is rebuilt from two 32-bit halves: high 1 and low 0 give 4,294,967,296
            // bytes.
            long length = ((long)info.nFileSizeHigh << 32) | info.nFileSizeLow;
            if (length > MaxBytes) return (Outcome.TooLarge, null, null);

            var security = SecurityCopy.Read(file);
            if (security == null) return (Outcome.CouldNotRead, null, null);

            try
            {
                var bytes = new byte[length];
                int read = 0;
                // RandomAccess.Read can return fewer bytes than asked for, so reads repeat until
                // the buffer is full. A return of zero stops the loop, and only the bytes actually
                // read are decoded.
                while (read < bytes.Length)
                {
                    int n = RandomAccess.Read(file, bytes.AsSpan(read), read);
                    if (n <= 0) break;
                    read += n;
                }
                // The BOM decides the encoding and is not kept in the text.
                using var reader = new StreamReader(new MemoryStream(bytes, 0, read), Encoding.UTF8, true);
                return (Outcome.Read, reader.ReadToEnd(), security);
            }
            catch
            {
                // The descriptor copy is only handed back when the read succeeds; on any failure
                // it is freed here.
                security.Dispose();
                return (Outcome.CouldNotRead, null, null);
            }
        }
    }

    private static Outcome Replace(SafeFileHandle dir, string fileName, string text, SecurityCopy? keep)
    {
        // The GUID gives each attempt a name of its own, so two writes never share a temp file,
        // and FileCreate fails instead of opening an entry that already exists.
        var temp = $"{fileName}.{Guid.NewGuid():N}.brutaltmp";

        // Created under a name of its own with no sharing, written through the handle, then
        // renamed over the target; on any failure the new file is deleted by handle.
        if (OpenRelative(dir, temp, FileGenericWrite | Delete_ | ReadControl | WriteDac | WriteOwner,
            0, FileCreate, out var file) != Outcome.Read || file == null)
            return Outcome.CouldNotWrite;

        using (file)
        {
            var discardWith = Outcome.CouldNotWrite;
            try
            {
                RandomAccess.Write(file, new UTF8Encoding(false).GetBytes(text), 0);
                // The bytes are flushed to disk before the rename, so the target name never points
                // at content that hasn't been written yet.
                if (!FlushFileBuffers(file)) throw new IOException("flush");
                if (FailPoint?.Invoke("written") == false) throw new IOException("written");
                if (keep != null)
                {
                    if (!keep.ApplyTo(file) || FailPoint?.Invoke("security") == false)
                    {
                        // When the permissions can't be copied, the write is refused with its own
                        // outcome instead of landing with the folder's defaults.
                        discardWith = Outcome.CouldNotKeepPermissions;
                        throw new IOException("security");
                    }
                }
                if (RenameOver(file, dir, fileName))
                    return Outcome.Written;
            }
            catch { }

            // Any failure, including a rename that returns false, ends here, and the temp file is
            // removed through its own handle.
            DeleteByHandle(file);
            return discardWith;
        }
    }

    /// <summary>Open (or create) one entry relative to the verified directory handle, by name
    /// alone: no path is ever re-resolved, so a reparse point under that name opens as the
    /// link itself and is never followed.</summary>
    private static Outcome OpenRelative(SafeFileHandle dir, string name, uint access, uint share,
        uint disposition, out SafeFileHandle? file)
    {
        file = null;
        nint namePtr = Marshal.StringToHGlobalUni(name);
        var str = new UnicodeString
        {
            Length = (ushort)(name.Length * 2),
            MaximumLength = (ushort)(name.Length * 2 + 2),
            Buffer = namePtr,
        };
        nint strPtr = Marshal.AllocHGlobal(Marshal.SizeOf<UnicodeString>());
        bool dirHeld = false;
        try
        {
            Marshal.StructureToPtr(str, strPtr, false);
            // The reference keeps the folder handle from being closed and its value reused while
            // NtCreateFile is using it as RootDirectory.
            dir.DangerousAddRef(ref dirHeld);
            var oa = new ObjectAttributes
            {
                Length = Marshal.SizeOf<ObjectAttributes>(),
                RootDirectory = dir.DangerousGetHandle(),
                ObjectName = strPtr,
                Attributes = ObjCaseInsensitive,
            };

            // Synchronize together with FILE_SYNCHRONOUS_IO_NONALERT makes the handle carry out
            // ordinary blocking I/O. FILE_NON_DIRECTORY_FILE refuses a directory under this name.
            int statusCode = NtCreateFile(out var handle, access | Synchronize, ref oa,
                out _, nint.Zero, FileAttributeNormal, share, disposition,
                FileNonDirectoryFile | FileSynchronousIoNonAlert | FileOpenReparsePointOption,
                nint.Zero, 0);
            if (statusCode >= 0 && !handle.IsInvalid)
            {
                file = handle;
                return Outcome.Read;
            }
            handle.Dispose();
            uint status = (uint)statusCode;
            return status == 0xC0000034 || status == 0xC000003A
                ? Outcome.NotFound                        // no such entry (or a name below a vanished ancestor)
                : status == 0xC00000BA ? Outcome.NotPlainFile
                    : Outcome.CouldNotRead;
        }
        catch { return Outcome.CouldNotRead; }
        finally
        {
            if (dirHeld) dir.DangerousRelease();
            Marshal.FreeHGlobal(strPtr);
            Marshal.FreeHGlobal(namePtr);
        }
    }

    /// <summary>
    /// Rename the open object over the original name, relative to the folder handle and
    /// replacing whatever the name held.
    /// </summary>
    private static bool RenameOver(SafeFileHandle file, SafeFileHandle dir, string newName)
    {
        int nameBytes = newName.Length * 2;
        // On 64-bit, FILE_RENAME_INFORMATION puts ReplaceIfExists at offset 0, RootDirectory at 8,
        // FileNameLength at 16 and the name at 20. The name "a.json" gives 24 + 12 = 36 bytes.
        int size = 24 + nameBytes; // base FILE_RENAME_INFORMATION plus the UTF-16 name
        nint buffer = Marshal.AllocHGlobal(size);
        bool dirHeld = false;
        try
        {
            // The buffer is zeroed first so the padding and the unused flag bytes don't carry
            // leftover data.
            for (int i = 0; i < size; i++) Marshal.WriteByte(buffer, i, 0);
            dir.DangerousAddRef(ref dirHeld);
            Marshal.WriteInt32(buffer, 0, 1);                                 // ReplaceIfExists
            Marshal.WriteIntPtr(buffer, 8, dir.DangerousGetHandle());         // RootDirectory
            Marshal.WriteInt32(buffer, 16, nameBytes);                        // FileNameLength
            Marshal.Copy(newName.ToCharArray(), 0, buffer + 20, newName.Length);

            var status = NtSetInformationFile(file, out _, buffer, (uint)size, FileRenameInformationClass);
            return status >= 0;
        }
        catch { return false; }
        finally
        {
            if (dirHeld) dir.DangerousRelease();
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Delete the entry the handle holds, by a disposition on the opened object
    /// itself rather than by its name.</summary>
    private static bool DeleteByHandle(SafeFileHandle file)
    {
        try
        {
            nint disposition = Marshal.AllocHGlobal(4);
            try
            {
                // A nonzero DeleteFile flag marks the file to be deleted when its last handle
                // closes.
                Marshal.WriteInt32(disposition, 0, 1);
                return SetFileInformationByHandle(file, FileDispositionInfoClass, disposition, 4);
            }
            finally { Marshal.FreeHGlobal(disposition); }
        }
        catch { return false; }
    }

    /// <summary>
    /// The path the handle names now, by where Windows says it lives rather than by the
    /// name it was opened under. A network path or a path too long for the buffer resolves
    /// to nothing, which is never mistaken for containment.
    /// </summary>
    private static string? FinalPath(SafeFileHandle h)
    {
        var buffer = new System.Text.StringBuilder(1024);
        uint result = GetFinalPathNameByHandleW(h, buffer, (uint)buffer.Capacity, 0);
        // When the path doesn't fit, the call returns the size it needs, which is at least the
        // capacity, so that case gives null just as a failure does.
        if (result == 0 || result >= buffer.Capacity) return null;
        var s = buffer.ToString();
        if (s.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)) return null;
        // The "\\?\" prefix is removed so the result can be compared with a path from GetFullPath.
        return s.StartsWith("\\\\?\\", StringComparison.Ordinal) ? s[4..] : s;
    }

    /// <summary>
    /// The long form of a path, so a short (8.3) component compares equal to the final path.
    /// A path that cannot be expanded answers itself.
    /// </summary>
    private static string LongPath(string path)
    {
        var buffer = new System.Text.StringBuilder(1024);
        uint result = GetLongPathNameW(path, buffer, (uint)buffer.Capacity);
        return result > 0 && result < buffer.Capacity ? buffer.ToString() : path;
    }

    // =======================================================================
    // SECURITY DESCRIPTOR COPY
    //
    // The one thing a by-handle rename cannot give the replacement is the original's
    // security descriptor, so it is read from the original with GetSecurityInfo and
    // applied to the replacement with SetKernelObjectSecurity. The label is carried
    // only when the original has one, and the auto-inherit request bits are set on the
    // copy before it is applied.
    // =======================================================================

    private sealed class SecurityCopy : IDisposable
    {
        private nint _sd;
        private readonly uint _info;

        private SecurityCopy(nint sd, uint info) { _sd = sd; _info = info; }

        internal static SecurityCopy? Read(SafeFileHandle file)
        {
            uint rc = GetSecurityInfo(file, SeFileObject,
                OwnerSecurityInformation | GroupSecurityInformation | DaclSecurityInformation | LabelSecurityInformation,
                out var owner, out var group, out var dacl, out var sacl, out var sd);
            // GetSecurityInfo returns a Win32 error code instead of setting the last error, so a
            // nonzero value means failure.
            if (rc != 0 || sd == nint.Zero) return null;

            uint what = OwnerSecurityInformation | GroupSecurityInformation | DaclSecurityInformation;
            // The label is only carried over when the original has one, so a replacement never
            // gets a label the original lacked.
            if (sacl != nint.Zero) what |= LabelSecurityInformation;
            // The auto-inherit request bits are set on the copy so that applying it works out
            // inheritance from the folder instead of freezing the inherited ACEs as explicit ones.
            if (!SetSecurityDescriptorControl(sd, SeDaclAutoInheritReq | SeSaclAutoInheritReq,
                    SeDaclAutoInheritReq | SeSaclAutoInheritReq))
            { LocalFree(sd); return null; }
            return new SecurityCopy(sd, what);
        }

        internal bool ApplyTo(SafeFileHandle file)
        {
            if (_sd == nint.Zero) return false;
            if (SetKernelObjectSecurity(file, _info, _sd)) return true;
            // Where the owner cannot be set, the rest is applied without it.
            return Marshal.GetLastWin32Error() == ErrorInvalidOwner
                && SetKernelObjectSecurity(file, _info & ~OwnerSecurityInformation, _sd);
        }

        public void Dispose()
        {
            // The descriptor was allocated by GetSecurityInfo and must be released with LocalFree;
            // it is zeroed afterwards so a second Dispose does nothing.
            if (_sd != nint.Zero) { LocalFree(_sd); _sd = nint.Zero; }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInformation
    {
        public uint dwFileAttributes;
        public ComTypes.FILETIME ftCreationTime;
        public ComTypes.FILETIME ftLastAccessTime;
        public ComTypes.FILETIME ftLastWriteTime;
        public uint dwVolumeSerialNumber;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint nNumberOfLinks;
        public uint nFileIndexHigh;
        public uint nFileIndexLow;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct UnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public nint Buffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ObjectAttributes
    {
        public int Length;
        public nint RootDirectory;
        public nint ObjectName;
        public uint Attributes;
        public nint SecurityDescriptor;
        public nint SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IoStatusBlock
    {
        public nint Status;
        public nint Information;
    }
}
