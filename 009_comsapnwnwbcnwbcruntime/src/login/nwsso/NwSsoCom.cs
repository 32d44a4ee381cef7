/*
 * Finds the NW SSO executable and its installed version from the machine environment or the
 * registry, then launches it with the login argument and waits for it to exit. IsNwSsoInstalled
 * gets the path through NwSsoExePath, which tries the environment variable first and then NwSsoDir
 * plus the exe name, and caches it in the static ExePath. It then compares NwSsoCurVersion,
 * reduced to an integer by ConvertHklmVersionToInt32, against a minimum.
 * StartAndWaitForNwSsoProcess runs the process only when that check passes. Setting isUnitTest
 * makes the path and version come from the static ExePath and CurrentVersion fields instead of the
 * machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using static com.sap.nw.nwbc.util.trace.ambit.Ambits;

namespace com.sap.nw.nwbc.nwbcruntime.login.nwsso
{
    /// <summary>
    /// Helper class to start NW SSO process "sbus.exe".
    /// </summary>
    public class NwSsoCom
    {
        #region Fields
        internal const string        Exename   = "sbus.exe";
        internal const string        Subpath   = "bin";
        private const string        Arguments  = "--login";
        /// <summary>
        /// Compared with the first two version parts joined together: 2212 from 22.12 passes, and
        /// 71 from 7.1 fails.
        /// </summary>
        private const int     NwSsoMinVersion   = 2001;
        #endregion

        #region Unittest
        /// <summary>
        /// When isUnitTest is true, the path and version getters return ExePath and CurrentVersion
        /// without reading the environment or registry.
        /// </summary>
        internal static bool     isUnitTest;
        internal static string      ExePath;
        internal static int    CurrentVersion;
        #endregion
        /// <summary>
        /// Flag if we have NW SSO installed.
        /// </summary>
        public static bool IsNwSsoInstalled
        {
            get
            {
                // Once a path is found, it stays cached in the static ExePath; an empty result is
                // looked up again on the next call.
                if (!ExePath.IsSet())
                    ExePath = NwSsoExePath;

                // The version is read again on every call; a missing or unconvertible version
                // yields 0, which fails the minimum check.
                return  ExePath.IsSet() && NwSsoCurVersion >= NwSsoMinVersion;
            }
        }

        /// <summary>
        /// Start the process and wait until exit.
        /// </summary>
        public static void StartAndWaitForNwSsoProcess()
        {
            try
            {
                using (new Footprint<HttpRuntime>())
                {
                    // When the check fails, nothing is started and the method returns without
                    // logging.
                    if (IsNwSsoInstalled)
                    {
                        Log.Verbose("NW SSO is activated by user setting and is correctly installed on this machine. Start process " + ExePath + " with argument " + Arguments + " and wait until process is exited.");
                        ProcessStartInfo si = new ProcessStartInfo(ExePath, Arguments);
                        Process myProcess = Process.Start(si);
                        // Blocks the calling thread until the SSO process exits, with no timeout.
                        myProcess.WaitForExit();
                        Log.Verbose("NW SSO process is finished.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so callers carry on as if the login step
                // had finished; the path is resolved again here just for the message.
                Log.LogException(ex, "Starting NW SSO process failed: " + NwSsoExePath + " " + Arguments);
            }
        }
        /// <summary>
        /// Provides the NW SSO exe from the environment variable
        /// or from Windows registry.
        /// </summary>
        internal static string NwSsoExePath
        {
            get
            {
                #region Exclude from code analysis
                #pragma warning disable 0219
                #endregion
                if (isUnitTest)
                    return ExePath;

                string NwSsoExePath = null;

                #region Check of environment variable to start NW SSO
                // The machine-level variable NWSSO_COM takes precedence over the registry and is
                // used as the full executable path, not as a directory.
                string env = Environment.GetEnvironmentVariable("NWSSO_COM", EnvironmentVariableTarget.Machine);
                if (env.IsSet())
                {
                    NwSsoExePath = env;
                    if (NwSsoExePath.IsSet())   Log.Verbose("Found value of environment variable to start NW SSO: ", env);
                }
                #endregion

                #region If it not specified, check in Windows registry
                if (!NwSsoExePath.IsSet())
                {
                    // The registry yields a directory that already ends in the bin subfolder, so
                    // the exe name is appended; if neither source has a value, the getter returns
                    // null.
                    NwSsoExePath = NwSsoDir;
                    if (NwSsoExePath.IsSet())
                    {
                        NwSsoExePath = Path.Combine(NwSsoExePath, Exename);
                        Log.Verbose("Found NW SSO path from HKLM: ", NwSsoExePath);
                    }
                }
                #endregion
                #region Exclude from code analysis
                #pragma warning restore 0219
                #endregion

                return NwSsoExePath;
            }
        }
        /// <summary>
        /// Provides the Dir to the NW SSO installation from Windows Registry.
        /// </summary>
        internal static string NwSsoDir
        {
            get
            {
                Registry registry = new Registry(Microsoft.Win32.Registry.LocalMachine, true);
                object value;
                string NwSsoDir;

                // The 64-bit key is tried first, and InstallPath32 is read only when InstallPath
                // is absent; the Wow6432 keys are consulted only if that gives no set value.
                if (registry.TryGetValue("SOFTWARE\\SAP\\SecureLogin", "InstallPath", out value) && value != null)
                {
                    // A registry value that is not a string becomes null here and falls through to
                    // the Wow6432 lookup.
                    NwSsoDir = value as string;
                }
                else
                {
                    // Next try 32-bit entry on 64-bit
                    NwSsoDir = registry.GetString("SOFTWARE\\SAP\\SecureLogin", "InstallPath32");
                }

                if (!NwSsoDir.IsSet())
                {
                    if (registry.TryGetValue("SOFTWARE\\Wow6432NodeSAP\\SecureLogin", "InstallPath", out value) && value != null)
                    {
                        NwSsoDir = value as string;
                    }
                    else
                    {
                        // Bug in SBUS installer before 1.1, try a deeper 64-bit node
                        NwSsoDir = registry.GetString("SOFTWARE\\Wow6432Node\\SAP\\SecureLogin", "InstallPath");
                    }
                }

                // Both input forms end in bin: a path "dir\" becomes "dir\bin", and "dir" becomes
                // "dir\bin".
                if (NwSsoDir.IsSet())
                {
                    int lastChar = NwSsoDir.Length - 1;
                    // "bin" shoult be the last sub folder and it must tbe there!!!
                    if (NwSsoDir[lastChar] == '\\')
                        NwSsoDir = NwSsoDir + Subpath;
                    else
                    {
                        NwSsoDir = NwSsoDir + "\\" + Subpath;
                    }
                }

                return NwSsoDir;
            }
        }
        /// <summary>
        /// Get current version of nw sso component.
        /// </summary>
        internal static int NwSsoCurVersion
        {
            get
            {
                if (isUnitTest)
                    return CurrentVersion;

                Registry registry = new Registry(Microsoft.Win32.Registry.LocalMachine, true);
                // The 64-bit key is read first, then the Wow6432Node key when that value is
                // missing or empty.
                string strVersion = registry.GetString("SOFTWARE\\SAP\\SecureLogin", "CurrentVersion");
                if (!strVersion.IsSet())
                    strVersion = registry.GetString("SOFTWARE\\Wow6432Node\\SAP\\SecureLogin", "CurrentVersion");
                int iVersion = ConvertHklmVersionToInt32(strVersion);

                return iVersion;
            }
        }
        /// <summary>
        /// Helper method to convert version string from registry to comparable integer.
        /// For example: 22.12.32780.0 ==> 2212 or 7.1.10190.0 => 71.
        /// </summary>
        internal static int ConvertHklmVersionToInt32 (string strVersion)
        {
            int iVersion = 0;
            if (!string.IsNullOrEmpty(strVersion) && strVersion.IsSet())
            {
                // Finds the second dot: for "22.12.32780.0" the first dot is at index 2 and the
                // second at 5, so Substring(0, 5) gives "22.12", and removing the dot yields 2212.
                int iLast = strVersion.IndexOf(".", strVersion.IndexOf(".") + 1);
                strVersion = strVersion.Substring(0, iLast);  // Keep the first two numbers
                strVersion = strVersion.Replace(".", "");     // Remove dots for comparable
                try
                {
                    iVersion = Convert.ToInt32(strVersion);
                }
                catch (Exception ex)
                {
                    // A non-numeric part leaves iVersion at 0 after logging, which makes the
                    // installation count as too old.
                    Log.LogException(ex, "trying to convert NWSSO version from string to integer: " + strVersion);
                }
            }
            return iVersion;
        }
   }
}
