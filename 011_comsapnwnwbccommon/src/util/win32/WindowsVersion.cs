using System;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.util.win32
{
    /// <summary>
    /// Facts about the operating system the client runs on.
    /// </summary>
    public class WindowsVersion
    {
        /// <summary>
        /// The single instance.
        /// </summary>
        public static readonly WindowsVersion INSTANCE = new WindowsVersion();

        /// <summary>
        /// The processor architecture of the operating system (e.g. X64, Arm64).
        /// </summary>
        public string OsArchitecture => RuntimeInformation.OSArchitecture.ToString();

        /// <summary>
        /// True on a 64-bit operating system.
        /// </summary>
        public bool Is64bitOS => Environment.Is64BitOperatingSystem;

        /// <summary>
        /// False on a server edition of Windows (product type of HKLM\SYSTEM\CurrentControlSet\Control\ProductOptions
        /// other than WinNT); true otherwise, also where that value is missing.
        /// </summary>
        public bool IsWorkstation
        {
            get
            {
                string productType = new Registry(Microsoft.Win32.Registry.LocalMachine, false).GetString(@"SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType");
                return productType == null || productType.Equals("WinNT", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
