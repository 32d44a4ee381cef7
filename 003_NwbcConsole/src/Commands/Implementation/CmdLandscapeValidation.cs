/*
 * Runs the external landscape validation tool and reports where its zip result lies. ExecuteAsync
 * aborts when the tool's executable is missing. Otherwise it runs the tool through
 * SAPGUILandscapeTools, passing along the silent flag. On success it either opens the folder
 * holding the result archive or prints the archive's path. On failure it prints the message
 * returned by the tool call. The work is synchronous and wrapped in a completed task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.util;
using NwbcConsole.BaseConsole;
using NwbcConsole.Commands.Base;
using static NwbcConsole.Util.Enums;

namespace NwbcConsole.Commands.Implementation
{
    class CmdLandscapeValidation : AbstractCommand
    {
        private const string OPEN = "open";

        public CmdLandscapeValidation()
        {
            Name = "LSCVAL";
            // Both attributes are flags, and only their presence is checked.
            AttributeStrings.InsertRange(0, new[] { SILENT, OPEN });
            QuickHelp = "Calls the SAP GUI Landscape Validation tool which checks all used landscape files against syntactic and semantic rules.";
            FullHelp = "LSCVAL [--silent] [--open]\r\n\r\n[--s/--silent]\r\n\tOptional: Calls the tool in hidden mode. No report and progress is shown, only zip-archive with the result is created.\r\n\r\n[--o/--open]\r\n\tOptional: Optional: Opens the archive folder immediately after execution.";
        }

        /// <summary>
        /// Calls the landscape validation tool which checks all used landscape files against syntactic and semantic rules.
        /// </summary>
        /// <param name="attributes"></param>
        /// <returns></returns>
        public override Task<CmdResult> ExecuteAsync(List<CommandAttribute> attributes)
        {
            var cmdResult = new CmdResult();

            if (!CheckPermissibility(cmdResult, attributes))
                return Task.FromResult(cmdResult);

            try
            {
                // A missing tool returns a new result in the Abort state, not cmdResult.
                if (!File.Exists(SAPGUILandscapeTools.LandscapeValidationToolPath))
                {
                    BcConsole.WriteLine("Landscape validation tool not found. Please check your SAP GUI installation.");
                    return Task.FromResult(new CmdResult(CmdState.Abort));
                }

                var silentMode = CmdAttributesList.ContainsKey(SILENT);

                BcConsole.Write("Calling " + SAPGUILandscapeTools.LandscapeValidationToolPath + " ...");
                // This text is printed only if ExecuteLandscapeValidation fails without replacing
                // it through the ref parameter.
                var resultMessage = "Something went wrong";
                var success = SAPGUILandscapeTools.ExecuteLandscapeValidation(ref resultMessage, silentMode);
                BcConsole.Overwrite(string.Format("State from validation tool: {0}\r\n", success));

                if (success)
                {
                    // The archive is looked up at a fixed location under the local application
                    // data path returned by CfgUtil. It does not come from the tool call.
                    var validationResultZip = Path.Combine(CfgUtil.GetSapLocalAppDataPath(), "LandscapeValidation\\LandscapeValidation.zip");
                    // Open the folder which contains the zip archive with the validation result
                    if (CmdAttributesList.ContainsKey(OPEN))
                    {
                        FileInfo zipFile = new FileInfo(validationResultZip);
                        // The directory, not the zip file, is handed to the process starter, so
                        // the containing folder is what opens.
                        SystemUtil.StartProcessWithoutExceptions(zipFile.Directory.FullName);
                    }
                    else
                    {
                        // Path where the zip file is saved
                        BcConsole.WriteLine("The validation result can be found in " + validationResultZip);
                    }
                }
                else
                {
                    BcConsole.Write(resultMessage);
                    cmdResult.State = CmdState.Error;
                }
            }
            catch (Exception e)
            {
                // Exceptions only print their message, and cmdResult is returned with the state it
                // already had.
                BcConsole.WriteLine(e.Message);
            }

            return Task.FromResult(cmdResult);
        }
    }
}
