/*
 * Finds and starts helper processes of the NWBC client on the local machine. Each lookup lists
 * processes by name and keeps only those in the caller's terminal-server session, so instances
 * belonging to other logged-on users are ignored. The agent lookup also requires the same file
 * major version as the calling process. Lookups return a process ID, -1 or a bool, and
 * StartProcessAgent returns the new PID or -1, so a caller can look for a matching agent first and
 * start one when none is found.
 */
using System.Diagnostics;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using System;
using System.Security.Principal;

namespace com.sap.nw.nwbc.processagent.utils
{
    public class AgentUtil
    {

        //constants
        public const string ProcAgentName = "NwbcProcessAgent";
        public const string UrlHandlerName = "NwbcUrlHandler";
        public const string NwbcProcessName = "NWBC";

        /// <summary>
        /// Returns the PID of the first agent in this session whose executable major version equals
        /// the caller's. For example, a caller at 8.x with agents at 7.x and 8.x in its session
        /// gets the 8.x one, and it gets -1 when none matches.
        /// </summary>
        public static int CheckIfAProcAgentIsRunning()
        {
            Process[] processList = Process.GetProcessesByName(ProcAgentName);
            Log.Verbose("Found " + processList.Length + " running instances of NwbcProcessAgent");

            if (processList.Length >= 1)
            {
                Process currProc = Process.GetCurrentProcess();
                int currSessionID = currProc.SessionId;
                string procMajorVersion = GetMajorVersionFromProcess(currProc);

                Log.Verbose("Current process is running on terminal server session: " + currSessionID);

                // Check each existing ProcessAgent, if we are on the same terminal server session as the ProcessAgent we are checking
                foreach (Process i in processList)
                {
                    if (i.SessionId == currSessionID)
                    {
                        string majorVersion = GetMajorVersionFromProcess(i);

                        if (majorVersion == procMajorVersion)
                        {
                            int procID = i.Id;
                            Log<Ambits.ProcessAgent>.Verbose(
                                $"Found {ProcAgentName} with process ID {procID} and Major version {majorVersion} which runs on the same terminal server session {currSessionID}");
                            return procID;
                        }
                        Log<Ambits.ProcessAgent>.Verbose(
                            $"Found {ProcAgentName} with process ID {i.Id} but the version {majorVersion} is different from the current NWBC version {procMajorVersion}");
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Unlike the agent lookup, any URL handler in the same session counts, whatever its
        /// version.
        /// </summary>
        public static bool CheckIfAUrlHandlerIsRunning()
        {
            Process[] processList = Process.GetProcessesByName(UrlHandlerName);

            if (processList.Length >= 1)
            {
                int currSessionID = Process.GetCurrentProcess().SessionId;

                // Check each existing UrlHandler, if we are on the same terminal server session as the UrlHandler we are checking
                foreach (Process i in processList)
                {
                    if (i.SessionId == currSessionID)
                    {
                        int procID = i.Id;
                        Log<Ambits.ProcessAgent>.Verbose($"Found {UrlHandlerName} with process ID {procID} which runs on the same terminal server session {currSessionID}");
                        return true;
                    }
                }
            }

            return false;
        }

        public static int GetCurrentProcessId()
        {
            Process currProc = Process.GetCurrentProcess();
            return currProc.Id;
        }

        /// <summary>
        /// Generic same-session lookup by name that returns the first match's PID or -1, with no
        /// version check.
        /// </summary>
        public static int GetProcessId(string processname)
        {
            Process[] processList = Process.GetProcessesByName(processname);

            if (processList.Length >= 1)
            {
                int currSessionID = Process.GetCurrentProcess().SessionId;

                // Check each existing process, if we are on the same terminal server session as the process we are checking
                foreach (Process i in processList)
                {
                    if (i.SessionId == currSessionID)
                    {
                        Log.Verbose("Process ID of " + processname + " which is running on the same session (" + currSessionID + ") is: " + i.Id);
                        return i.Id;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Launches the agent without a window and without the shell, so the file is started
        /// directly rather than through file associations. Any failure to start is logged and
        /// reported as -1 instead of being thrown.
        /// </summary>
        public static int StartProcessAgent(bool showHostWnd)
        {
            // TRACE
            using (Footprint trace = new Footprint("exe = ", "NwbcProcessAgent.exe"))
            {
                try
                {
                    ProcessStartInfo startProcAgent = new ProcessStartInfo("NwbcProcessAgent.exe")
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    if (showHostWnd)
                    {
                        Log<Ambits.ProcessAgent>.Verbose("Start NwbcProcessAgent.exe with additional program arguments to show the host window.");
                        // The arguments are quoted as two separate values, a name followed by its
                        // value.
                        startProcAgent.Arguments = "\"ShowProcessAgentHostWindow\" \"true\"";
                    }

                    Process agentProcess = Process.Start(startProcAgent);
                    trace.SetResult(agentProcess.Id);
                    return agentProcess.Id;
                }
                catch (Exception ex)
                {
                    Log.LogException(ex, "Try to start NwbcProcessAgent.exe");
                    trace.SetResult(-1);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Returns the file major version as a decimal string, for example "8" for an 8.0.x
        /// executable, or an empty string when the version is 0 or cannot be read. Reading
        /// MainModule of another process can throw, for example when access is denied, so errors
        /// are logged rather than raised.
        /// </summary>
        public static string GetMajorVersionFromProcess(Process curProc)
        {
            try
            {
                FileVersionInfo info = curProc.MainModule.FileVersionInfo;
                if (info != null && info.FileMajorPart > 0)
                {
                    return Convert.ToString(info.FileMajorPart);
                }
            }
            catch (Exception e)
            {
                Log<Ambits.ProcessAgent>.LogException(e, "GetMajorVersionFromProcess");
            }

            return string.Empty;
        }
    }
}
