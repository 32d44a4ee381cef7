using com.sap.nw.nwbc.util;
using NwbcConsole.BaseConsole;
using static NwbcConsole.Util.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

namespace NwbcConsole.Commands.Base
{
    public abstract class AbstractCommand
    {
        #region Basic test commands

        /// <summary>
        /// Flag used for command testing reasons.
        /// </summary>
        protected const string TEST = "#test";

        /// <summary>
        /// Flag used for command testing reasons: Simulates that the command fails.
        /// </summary>
        protected const string ERROR = "#error";

        #endregion Basic test commands

        #region Supported command attributes

        protected const string SILENT = "silent";
        protected const string HELP = "help";

        #endregion Supported command attributes

        #region Abstract command class members

        /// <summary>
        /// Command Name
        /// </summary>
        public string Name;

        /// <summary>
        /// Some commands can be executed only if administrator rights are provided
        /// </summary>
        public bool AdminOnly;

        /// <summary>
        /// Some commands are internal console commands and will not be passed to the BC runtime
        /// </summary>
        public bool IsConsoleCmd;

        /// <summary>
        /// Quick short summary that describes the command
        /// </summary>
        public string QuickHelp;

        /// <summary>
        /// Full command manual help that describes the command
        /// </summary>
        public string FullHelp;

        public Dictionary<string, CommandAttribute> CmdAttributesList;

        #endregion Abstract command class members

        /// <summary>
        /// Supported attribute strings "key" for the list of values "value"
        /// </summary>
        public List<string> AttributeStrings = new List<string>() { HELP, TEST, ERROR };

        /// <summary>
        /// All possible values for the supported command attributes "AttributeStrings"
        /// e.g. "Action" has the pre-defined values "FullReset, DataReset, VersionReset"
        /// </summary>
        public Dictionary<string, List<string>> PreDefinedValuesList = new Dictionary<string, List<string>>();

        #region Public abstract members

        public abstract Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes);

        /// <summary>
        /// Order matters: attributes are synced first, then mandatory ones checked (Incomplete),
        /// and only then rights (NotAllowed). Sets cmdResult.State on every path.
        /// </summary>
        public bool CheckPermissibility(CmdResult cmdResult, List<CommandAttribute> attributes, params string[] mandatoryAttributes)
        {
            // Pre-Check of the given command attributes
            SyncAttributes(attributes);

            // If mandatory attributes are defined, check that all attributes are defined in the command
            if (mandatoryAttributes.Length > 0)
            {
                if (!CheckMandatoryAttributes(mandatoryAttributes))
                {
                    cmdResult.State = CmdState.Incomplete;
                    return false;
                }
            }

            // Console commands and non-admin commands skip the role check entirely.
            if (IsConsoleCmd || !AdminOnly)
            {
                cmdResult.State = CmdState.Continue;
                return true;
            }

            bool admin = IsAllowed();
            cmdResult.State = admin ? CmdState.Continue : CmdState.NotAllowed;

            return admin;
        }

        #endregion Public abstract members

        #region Protected and private members

        internal bool IsAllowed()
        {
            bool admin = true;
            if (AdminOnly)
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);

                    admin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            return admin;
        }

        /// <summary>
        /// Checks the synced list only, so SyncAttributes must have run; names must equal entries
        /// of AttributeStrings exactly.
        /// </summary>
        internal bool CheckMandatoryAttributes(params string[] mandatoryAttributes)
        {
            foreach (string attrName in mandatoryAttributes)
            {
                if (!CmdAttributesList.ContainsKey(attrName))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Maps each given attribute to the first supported name it fits: a full name must match
        /// exactly (parser lowercases it), a one-letter short name matches any supported name
        /// starting with it.
        /// </summary>
        internal void SyncAttributes(List<CommandAttribute> attributes)
        {
            CmdAttributesList = new Dictionary<string, CommandAttribute>();

            foreach (CommandAttribute att in attributes)
            {
                foreach (string attrString in AttributeStrings)
                {
                    if ((att.FullName.IsSet() && att.FullName == attrString) ||
                        (att.ShortName.IsSet() && attrString.StartsWith(att.ShortName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // Add throws if two given attributes map to the same supported name, e.g.
                        // "--cmd" together with "--c".
                        CmdAttributesList.Add(attrString, att);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// With --silent no key is read and Silent is returned, which callers must treat as
        /// consent; any key other than Y counts as No.
        /// </summary>
        protected PromptResult ShowPrompt(string prompt, string question = "[y/n]")
        {
            PromptResult pr = PromptResult.Cancel;

            bool silent = CmdAttributesList.ContainsKey(SILENT);

            if (!silent)
            {
                BcConsole.Write(prompt + " " + question + " ?");

                // Wait for user input
                ConsoleKeyInfo key = Console.ReadKey(true);
                com.sap.nw.nwbc.util.trace.Log.Verbose("> " + key.Key.ToString());
                pr = key.Key == ConsoleKey.Y ? PromptResult.Ok : PromptResult.Cancel;

                BcConsole.WriteLine("");
            }
            else
            {
                pr = PromptResult.Silent;
            }

            return pr;
        }

        /// <summary>
        /// Check if the given file path exists. If not, create the folder if "parameter create = true" or report that the folder is missing
        /// </summary>
        protected string CheckFileLocation(string filePath, bool create = true)
        {
            // Throws for an empty or invalid path; a missing folder is only reported when create
            // is false, and the full path is returned either way.
            FileInfo fileHandle = new FileInfo(filePath);

            if (!fileHandle.Directory.Exists)
            {
                if (create)
                {
                    // Create the folder
                    Directory.CreateDirectory(fileHandle.DirectoryName);
                    BcConsole.WriteLine("New Directory " + fileHandle.DirectoryName + " created.");
                }
                else
                {
                    BcConsole.WriteLine("Directory " + fileHandle.DirectoryName + " does not exist, cannot save the file.");
                }
            }

            return fileHandle.FullName;
        }

        /// <summary>
        /// Kills all running NWBC*.exe or sapguiserver.exe processes.
        /// </summary>
        /// <returns>the number of processes killed</returns>
        protected int KillRunningProcesses()
        {
            BcConsole.WriteLine("Searching running processes...");

            // Query is lazy: Count() and the loop each enumerate processes again, so the two
            // snapshots can differ.
            IEnumerable<Process> processesList = Process.GetProcesses().Where(p => p.ProcessName.StartsWith("Nwbc", StringComparison.OrdinalIgnoreCase)
                    || p.ProcessName.Equals("sapguiserver", StringComparison.OrdinalIgnoreCase));

            if (processesList.Count() == 0)
            {
                BcConsole.WriteLine("No NWBC*.exe or sapguiserver.exe processes found.");
                BcConsole.WriteLine();//spacer
            }

            var currentProcessId = Process.GetCurrentProcess().Id;

            int numKilled = 0;

            // Kill all processes with name NWBC
            foreach (var p in processesList)
            {
                try
                {
                    // Never kill the console itself!
                    if (p.Id != currentProcessId)
                    {
                        BcConsole.WriteLine(string.Format("Close process {0} with Id {1}", p.ProcessName, p.Id));

                        p.Kill();

                        numKilled++;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to kill process " + p.ProcessName + ": " + ex.Message);
                }
            }

            return numKilled;
        }

        #endregion Protected and private members

        #region Publics

        /// <summary>
        /// Needs SyncAttributes to have run; before that CmdAttributesList is null.
        /// </summary>
        public bool IsTestMode
        {
            get { return CmdAttributesList.ContainsKey(TEST) || CmdAttributesList.ContainsKey(ERROR); }
        }

        public bool TestResult
        {
            get
            {
                // "#error" makes the test result false even when "#test" is also given.
                if (CmdAttributesList.ContainsKey(ERROR))
                {
                    return false;
                }

                return true;
            }
        }

        #endregion Publics
    }
}
