using System;
using System.Runtime.InteropServices;
using System.Text;

namespace com.sap.nw.nwbc.util.win32
{
    /// <summary>
    /// Win32 functions (kernel32, wininet, wtsapi32) and their structures.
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

        /// <summary>
        /// The protocol of a terminal session (WTS_CLIENT_PROTOCOL_TYPE).
        /// </summary>
        public enum SessionProtocolType
        {
            Console = 0,
            Ica = 1,
            Rdp = 2,
        }

        /// <summary>
        /// The protocol of the terminal session this process runs in.
        /// </summary>
        public static SessionProtocolType GetSessionProtocolType()
        {
            const int WTS_CURRENT_SESSION = -1;
            const int WTSClientProtocolType = 16;
            if (!WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, WTSClientProtocolType, out IntPtr buffer, out int _))
                return SessionProtocolType.Console;
            try
            {
                return (SessionProtocolType)Marshal.ReadInt16(buffer);
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }

        /// <summary>
        /// The cookies ("name=value; ...", HttpOnly cookies included) that the Windows Internet cookie store holds
        /// for <paramref name="url"/>; empty when there are none.
        /// </summary>
        public static string GetInternetCookies(string url)
        {
            const int INTERNET_COOKIE_HTTPONLY = 0x2000;
            int size = 0;
            if (!InternetGetCookieEx(url, null, null, ref size, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero) || size <= 0)
                return "";
            StringBuilder data = new StringBuilder(size);
            return InternetGetCookieEx(url, null, data, ref size, INTERNET_COOKIE_HTTPONLY, IntPtr.Zero) ? data.ToString() : "";
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool InternetGetCookieEx(string url, string cookieName, StringBuilder cookieData, ref int size, int flags, IntPtr reserved);
    }
}
