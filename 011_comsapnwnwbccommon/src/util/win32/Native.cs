using System;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.util.win32
{
    /// <summary>
    /// Win32 functions of kernel32 and their structures.
    /// </summary>
    public static class Native
    {
        /// <summary>
        /// A character cell position or size in a console.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COORD
        {
            public short X;
            public short Y;
        }

        /// <summary>
        /// Font of a console screen buffer (CONSOLE_FONT_INFOEX).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct CONSOLE_FONT_INFO_EX
        {
            public uint cbSize;
            public uint nFont;
            public COORD dwFontSize;
            public int FontFamily;
            public int FontWeight;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string FaceName;
        }

        /// <summary>
        /// Handle of a standard device (-11 = standard output).
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr GetStdHandle(int nStdHandle);

        /// <summary>
        /// Sets the font of a console screen buffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetCurrentConsoleFontEx(IntPtr hConsoleOutput, bool bMaximumWindow, ref CONSOLE_FONT_INFO_EX lpConsoleCurrentFontEx);
    }
}
