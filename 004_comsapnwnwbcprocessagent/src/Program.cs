/*
 * Starts the agent by reading the command line, setting the WinForms rendering defaults, and
 * running the message loop on an AgentHost built from those arguments.
 */
using System;
using System.Windows.Forms;

namespace com.sap.nw.nwbc.processagent
{
	static class Program {
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
            // GetCommandLineArgs puts the executable path first, so AgentHost receives it along
            // with the actual arguments.
            string[] args = Environment.GetCommandLineArgs();
            Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
            AgentHost agentHost = new AgentHost(args);
            Application.Run(agentHost);
        }
    }
}
