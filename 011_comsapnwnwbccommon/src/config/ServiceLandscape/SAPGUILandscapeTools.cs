using System;
using System.Diagnostics;
using System.IO;

namespace com.sap.nw.nwbc.config.ServiceLandscape
{
    /// <summary>
    /// Runs the outside landscape validation tool on the landscape files.
    /// </summary>
    public static class SAPGUILandscapeTools
    {
        /// <summary>
        /// The tool LandscapeValidation.exe in the installation folder, where every program of the client is
        /// built and installed.
        /// </summary>
        public static string LandscapeValidationToolPath => Path.Combine(Path.GetDirectoryName(typeof(SAPGUILandscapeTools).Assembly.Location), "LandscapeValidation.exe");

        /// <summary>
        /// Validates the local and the global landscape file and waits for the result, which the tool writes to
        /// LocalApplicationData/SAP/LandscapeValidation/LandscapeValidation.zip. With <paramref name="silent"/> the
        /// tool shows nothing. True when all files are valid; else <paramref name="resultMessage"/> says why not.
        /// </summary>
        public static bool ExecuteLandscapeValidation(ref string resultMessage, bool silent)
        {
            string result = Path.Combine(CfgUtil.GetSapLocalAppDataPath(), "LandscapeValidation", "LandscapeValidation.zip");
            string arguments = (silent ? "-silent " : "") + "\"" + result + "\"";
            foreach (string file in new[] { CfgUtil.GetLandscapeLocalFilePath().GetAwaiter().GetResult(), CfgUtil.GetLandscapeGlobalFilePath().GetAwaiter().GetResult().Value })
            {
                if (!string.IsNullOrEmpty(file))
                    arguments += " \"" + file + "\"";
            }

            var startInfo = new ProcessStartInfo(LandscapeValidationToolPath, arguments) { UseShellExecute = false, CreateNoWindow = silent };
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                if (process.ExitCode == 0)
                    return true;
                resultMessage = process.ExitCode == 1
                    ? "The landscape files have errors, see " + result + "\r\n"
                    : "The validation tool failed with exit code " + process.ExitCode + ".\r\n";
            }
            return false;
        }
    }
}
