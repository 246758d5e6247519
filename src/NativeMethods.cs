using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Microsoft.Win32
{
    internal static class NativeMethods
    {
        public static readonly HandleRef NullHandleRef = new HandleRef(null, IntPtr.Zero);

        [Flags]
        public enum MEM_ATTRIBUTES : uint
        {
            LMEM_ZEROINIT = 0x40
        }

        /// <summary>
        /// Matches the Unicode WIN32_FIND_DATAW at 592 bytes: 44 for the numbers, then 260 and 14
        /// two-byte characters. Longer names are cut short.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WIN32_FIND_DATA
        {
            public uint dwFileAttributes;
            public FILETIME ftCreationTime;
            public FILETIME ftLastAccessTime;
            public FILETIME ftLastWriteTime;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        /// <summary>
        /// Field order and types must match the native header item structure, since it is passed by
        /// reference to SendMessage.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HDITEM
        {
            public uint mask;
            public int cxy;
            public IntPtr pszText;
            public IntPtr hbm;
            public int cchTextMax;
            public int fmt;
            public IntPtr lParam;
            public int iImage;
            public int iOrder;
            public uint type;
            public IntPtr pvFilter;
            public uint state;
        }

        /// <summary>
        /// cchBuf counts characters, not bytes. The result points into pszBuf, or is zero on
        /// failure.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, EntryPoint = "StrFormatKBSizeW")]
        public static extern IntPtr StrFormatKBSize(long qdw, [Out] char[] pszBuf, uint cchBuf);

        /// <summary>
        /// The size is reinterpreted as unsigned, so a negative count becomes a very large request.
        /// </summary>
        public static SafeLocalHandle LocalAlloc(MEM_ATTRIBUTES uFlags, int uBytes) => LocalAlloc(uFlags, (UIntPtr)(uint)uBytes);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeLocalHandle LocalAlloc(MEM_ATTRIBUTES uFlags, UIntPtr uBytes);

        /// <summary>
        /// Returns zero on success and the handle itself on failure.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref HDITEM lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "AppendMenuW")]
        public static extern bool AppendMenu(IntPtr hMenu, int uFlags, UIntPtr uIDNewItem, string lpNewItem);
    }

    internal static class SafeNativeMethods
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "ExtractAssociatedIconW")]
        public static extern IntPtr ExtractAssociatedIcon(HandleRef hInst, string lpIconPath, ref ushort lpiIcon);
    }
}

namespace Microsoft.Win32.SafeHandles
{
    // Memory from LocalAlloc, freed by LocalFree.
    public sealed class SafeLocalHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeLocalHandle()
            : base(true)
        {
        }

        /// <summary>
        /// Runs once, on Dispose or finalization; false signals that LocalFree failed.
        /// </summary>
        protected override bool ReleaseHandle() => NativeMethods.LocalFree(handle) == IntPtr.Zero;
    }
}
