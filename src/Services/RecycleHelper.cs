using System;
using System.IO;
using System.Runtime.InteropServices;

namespace TelneVia.Services
{
    public static class RecycleHelper
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string? pTo;
            public ushort fFlags;
            public int fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string? lpszProgressTitle;
        }

        const uint FO_DELETE = 0x0003;
        const ushort FOF_NOCONFIRMATION  = 0x0010;
        const ushort FOF_ALLOWUNDO       = 0x0040;
        const ushort FOF_WANTNUKEWARNING = 0x4000;

        // Returns true only when the shell reported success, nothing was aborted,
        // and the item is gone from its path. FOF_WANTNUKEWARNING makes the shell
        // ask before deleting something that can't go to the Recycle Bin; a Cancel
        // there shows up as fAnyOperationsAborted.
        public static bool Recycle(string path)
        {
            try
            {
                if (!File.Exists(path) && !Directory.Exists(path)) return false;
                // pFrom must end with two NULs because the shell reads it as a list of paths; one
                // path plus "\0\0" is a list of one.
                var op = new SHFILEOPSTRUCT
                {
                    wFunc = FO_DELETE,
                    pFrom = path + "\0\0",
                    fFlags = FOF_ALLOWUNDO | FOF_WANTNUKEWARNING | FOF_NOCONFIRMATION
                };
                var rc = SHFileOperation(ref op);
                // A nonzero return or an aborted operation, such as a Cancel at the
                // permanent-delete prompt, counts as failure.
                if (rc != 0 || op.fAnyOperationsAborted != 0) return false;
                // The path is checked again afterwards, so true means the item really left its
                // path.
                return !File.Exists(path) && !Directory.Exists(path);
            }
            catch
            {
                return false;
            }
        }
    }
}
