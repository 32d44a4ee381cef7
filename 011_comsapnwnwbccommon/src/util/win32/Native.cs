using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace com.sap.nw.nwbc.util.win32
{
    /// <summary>
    /// Win32 functions (kernel32, user32, ole32, shell32, wininet, wtsapi32) and their structures.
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
            KEYDOWN = 0x0100,
            WM_SYSCOMMAND = 0x0112,
        }

        /// <summary>
        /// Flags of a WinInet request (INTERNET_FLAG_*).
        /// </summary>
        public enum InetRequestFlags : uint
        {
            /// <summary>Fetch again only when modified since the cached copy (INTERNET_FLAG_RESYNCHRONIZE).</summary>
            IF_MODIFIED_SINCE = 0x00000800,
            INTERNET_FLAG_NO_COOKIES = 0x00080000,
            KEEP_CONNECTION = 0x00400000,
        }

        /// <summary>
        /// WinInet's error codes (ERROR_INTERNET_*, ERROR_HTTP_*) of failed requests.
        /// </summary>
        public enum InetErrorCodes
        {
            Timeout = 12002,
            InternalError = 12004,
            NameNotResolved = 12007,
            OperationCancelled = 12017,
            CannotConnect = 12029,
            ConnectionAborted = 12030,
            ConnectionReset = 12031,
            CertDateInvalid = 12037,
            CertCNInvalid = 12038,
            DialogPending = 12049,
            CertErrors = 12055,
            HttpInvalidServerResponse = 12152,
            HttpRedirectFailed = 12156,
            Disconnected = 12163,
            ServerUnreachable = 12164,
            CertInvalid = 12169,
            CertRevoked = 12170,
        }

        /// <summary>
        /// How ShowWindow shows a window.
        /// </summary>
        public enum SHOWWINDOW
        {
            SW_HIDE = 0,
            SW_SHOWNOACTIVATE = 4,
        }

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hwnd, SHOWWINDOW cmdShow);

        /// <summary>
        /// Sets the folder searched for DLLs before the system folders; "" removes the current
        /// folder from the search.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDllDirectory(string pathName);

        /// <summary>
        /// Ids of the shell's known folders.
        /// </summary>
        public static class KnownFolder
        {
            public static readonly Guid Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        }

        /// <summary>
        /// The path of a known folder, to be freed with Marshal.FreeCoTaskMem; 0 on success.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// Types of the resources of a module.
        /// </summary>
        public enum Win32ResourceType
        {
            RT_HTML = 23,
        }

        /// <summary>
        /// The bytes of the resource <paramref name="name"/> of the module (a loaded one, else the
        /// file, read as data); null when the module or the resource is missing.
        /// </summary>
        public static byte[] FindResource(string module, string name, Win32ResourceType type)
        {
            const int LOAD_LIBRARY_AS_DATAFILE = 2;
            IntPtr handle = GetModuleHandle(module);
            if (handle == IntPtr.Zero)
                handle = LoadLibraryEx(module, IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
            if (handle == IntPtr.Zero)
                return null;
            IntPtr info = FindResourceW(handle, name, new IntPtr((int)type));
            if (info == IntPtr.Zero)
                return null;
            byte[] data = new byte[SizeofResource(handle, info)];
            Marshal.Copy(LockResource(LoadResource(handle, info)), data, 0, data.Length);
            return data;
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

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string fileName, IntPtr file, int flags);

        [DllImport("kernel32.dll", EntryPoint = "FindResourceW", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindResourceW(IntPtr module, string name, IntPtr type);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadResource(IntPtr module, IntPtr resourceInfo);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LockResource(IntPtr resourceData);

        [DllImport("kernel32.dll")]
        private static extern int SizeofResource(IntPtr module, IntPtr resourceInfo);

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
