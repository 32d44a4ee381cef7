using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace com.sap.nw.nwbc.util.win32
{
    /// <summary>
    /// Win32 functions (kernel32, user32, ole32, wininet, wtsapi32) and their structures.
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

        /// <summary>
        /// Window messages.
        /// </summary>
        public enum WM
        {
            WM_SYSCOMMAND = 0x0112,
        }

        /// <summary>
        /// Flags of a WinInet request (INTERNET_FLAG_*).
        /// </summary>
        public enum InetRequestFlags : uint
        {
            INTERNET_FLAG_NO_COOKIES = 0x00080000,
        }

        /// <summary>
        /// Called for each window of a thread; returning false stops the walk.
        /// </summary>
        public delegate bool EnumThreadWindowsCallback(IntPtr hwnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumThreadWindows(uint threadId, EnumThreadWindowsCallback callback, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hwnd, WM msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hwnd, GetWindowCmd cmd);

        /// <summary>
        /// The handle of the foreground window, as a number.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hwnd);

        /// <summary>
        /// The class name of a window (e.g. "#32770" for a dialog).
        /// </summary>
        public static string GetWindowClassName(IntPtr hwnd)
        {
            StringBuilder name = new StringBuilder(256);
            GetClassName(hwnd, name, name.Capacity);
            return name.ToString();
        }

        /// <summary>
        /// Registers the COM object in the running object table under a new file moniker and returns
        /// the moniker's display name, by which another process binds the object
        /// (Marshal.BindToMoniker). The registration lasts as long as this process.
        /// </summary>
        public static string GetMonikerNameForRemotableObject(object obj)
        {
            const int ROTFLAGS_REGISTRATIONKEEPSALIVE = 1;
            Marshal.ThrowExceptionForHR(CreateFileMoniker("RemotableObject_" + Process.GetCurrentProcess().Id + "_" + Guid.NewGuid().ToString("N"), out IMoniker moniker));
            Marshal.ThrowExceptionForHR(GetRunningObjectTable(0, out IRunningObjectTable table));
            table.Register(ROTFLAGS_REGISTRATIONKEEPSALIVE, obj, moniker);
            Marshal.ThrowExceptionForHR(CreateBindCtx(0, out IBindCtx context));
            moniker.GetDisplayName(context, null, out string name);
            return name;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int CreateFileMoniker(string pathName, out IMoniker moniker);

        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable table);

        [DllImport("ole32.dll")]
        private static extern int CreateBindCtx(int reserved, out IBindCtx context);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int wtsInfoClass, out IntPtr ppBuffer, out int pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool InternetGetCookieEx(string url, string cookieName, StringBuilder cookieData, ref int size, int flags, IntPtr reserved);
    }

    /// <summary>
    /// Which related window GetWindow returns.
    /// </summary>
    public enum GetWindowCmd
    {
        GW_OWNER = 4,
        GW_ENABLEDPOPUP = 6,
    }
}
