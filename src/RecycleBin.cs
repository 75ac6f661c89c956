/*
 * Moves one file to the Recycle Bin through the shell's SHFileOperationW, with undo enabled and
 * all prompts and error dialogs suppressed. It returns null on success or a user-facing message on
 * failure, and it never throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SysaRio
{
    internal static class RecycleBin
    {
        /// <summary>
        /// The 32-bit shell struct is packed on single-byte boundaries, so it needs its own Pack =
        /// 1 layout; Op64 keeps natural alignment.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        private struct Op32
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public int fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct Op64
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public int fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }
        private const uint FO_DELETE = 3;
        private const ushort FOF_SILENT = 0x4;
        private const ushort FOF_NOCONFIRMATION = 0x10;
        /// <summary>
        /// FOF_ALLOWUNDO is what sends the file to the Recycle Bin instead of deleting it outright.
        /// </summary>
        private const ushort FOF_ALLOWUNDO = 0x40;
        private const ushort FOF_NOERRORUI = 0x400;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHFileOperationW")]
        private static extern int Shfo32(ref Op32 op);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHFileOperationW")]
        private static extern int Shfo64(ref Op64 op);

        public static string Delete(string path)
        {
            try
            {
                // SHFileOperation needs a double-NUL-terminated list and
                // returns 0 even when the user mashes "no" on a prompt.
                string from = Path.GetFullPath(path) + "\0";
                ushort flags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI;
                int res; int aborted;
                // IntPtr.Size picks the layout that matches the process bitness; both imports call
                // the same function.
                if (IntPtr.Size == 8)
                {
                    Op64 op = new Op64 { wFunc = FO_DELETE, pFrom = from, fFlags = flags };
                    res = Shfo64(ref op); aborted = op.fAnyOperationsAborted;
                }
                else
                {
                    Op32 op = new Op32 { wFunc = FO_DELETE, pFrom = from, fFlags = flags };
                    res = Shfo32(ref op); aborted = op.fAnyOperationsAborted;
                }
                // Success also requires the file to be gone, which catches cases that the return
                // code and the aborted flag miss; res is shown in hex.
                if (res != 0 || aborted != 0 || File.Exists(path)) return "Không chuyển được file vào Thùng rác (mã " + res.ToString("X") + "). File được giữ lại.";
                return null;
            }
            catch (Exception ex) { return "Không xóa được file: " + ex.Message; }
        }
    }
}
