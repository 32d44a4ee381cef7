using System;
using System.IO;

namespace com.sap.nw.nwbc.util.config
{
    /// <summary>
    /// The user data folders of the client.
    /// </summary>
    public static class ConfigUtil
    {
        /// <summary>
        /// The shared user data folder relative to ApplicationData (SAP/COMMON).
        /// </summary>
        public static readonly string COMMONPATH = Path.Combine("SAP", "COMMON");

        /// <summary>
        /// The client's user data folder relative to ApplicationData (SAP/NWBC).
        /// </summary>
        public static readonly string NWBCPATH = Path.Combine("SAP", "NWBC");

        /// <summary>
        /// The client's data folder: ApplicationData/SAP/NWBC when <paramref name="roaming"/> is set,
        /// else LocalApplicationData/SAP/NWBC.
        /// </summary>
        public static string GetAppDataPath(bool roaming)
        {
            Environment.SpecialFolder folder = roaming ? Environment.SpecialFolder.ApplicationData : Environment.SpecialFolder.LocalApplicationData;
            return Path.Combine(Environment.GetFolderPath(folder), NWBCPATH);
        }

        /// <summary>
        /// The shared user data folder ApplicationData/SAP/COMMON.
        /// </summary>
        public static string GetSapCommonPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), COMMONPATH);
        }
    }
}
