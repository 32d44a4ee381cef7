using System;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.browser.ie.util
{
    /// <summary>
    /// Class ids of the engine's components.
    /// </summary>
    public static class Guids
    {
        public static readonly Guid CLSID_InternetSecurityManager = new Guid("7b8a2d94-0ac9-11d1-896c-00c04fb6bfc4");
    }

    /// <summary>
    /// Security zones of URLs.
    /// </summary>
    public enum URLZONE
    {
        URLZONE_INTRANET = 1,
    }

    /// <summary>
    /// The engine's security manager (urlmon), which maps URLs to security zones. The methods
    /// stand in the SDK's vtable order up to the one used; the later ones are left out.
    /// </summary>
    [ComImport]
    [Guid("79eac9ee-baf9-11ce-8c82-00aa004ba90b")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInternetSecurityManager
    {
        [PreserveSig]
        int SetSecuritySite(IntPtr site);

        [PreserveSig]
        int GetSecuritySite(out IntPtr site);

        [PreserveSig]
        int MapUrlToZone([MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, out uint pdwZone, uint dwFlags);
    }
}
