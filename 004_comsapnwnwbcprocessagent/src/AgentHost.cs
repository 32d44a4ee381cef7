/*
 * Hosts the process agent's service and mirrors its log in a window that is normally invisible.
 * The constructor loads a saved trace level without waiting for it, reads the command-line
 * arguments to decide whether the window may be shown, routes every log change into the text box,
 * and opens a WCF service host for one shared AgentService instance. OnLoad later applies the
 * visibility decided in the constructor. The CreateParams override keeps the window out of the
 * taskbar in both states.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Windows.Forms;
using com.sap.nw.nwbc.processagent.utils;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.processagent
{
    public partial class AgentHost : Form
    {
        /// <summary>
        /// One instance serves every call, because it is handed to the ServiceHost as a ready-made
        /// object rather than as a type.
        /// </summary>
        private readonly AgentService _agentService;
        /// <summary>
        /// Defaults to false and is set only by CheckWindowState, so the window stays hidden unless
        /// the exact arguments are given.
        /// </summary>
        private bool isVisible;

        public AgentHost(string[] args)
        {
            InitializeComponent();

            // Log level might be set to the last value from NWBC client settings
            new Action(async () =>
            {
                LogInfrastructure.TraceLevel = await Settings.FetchExternal("LastSelectedTraceLevel", TraceLevel.Off, string.Empty);
            }).Invoke();

            using (new Footprint())
            {
                // Must run before OnLoad reads isVisible; the constructor always finishes before
                // the form loads.
                CheckWindowState(args);

                LogProvider.Instance.NotifyLogChanged += LogChanged;

                _agentService = new AgentService();
                CreateServiceHost();
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (isVisible)
            {
                Visible = true;
                logBox.Visible = true;
                WindowState = FormWindowState.Normal;
                Opacity = 1;
                Show();
                LogProvider.Instance.WriteToLog(
                    "Host window is shown, visible = true, opacity = 1 and has style WS_EX_TOOLWINDOW (not shown in taskbar)",
                    TraceLevel.Verbose);
            }
            else
            {
                Visible = false;
                logBox.Visible = false;
                ShowInTaskbar = false;
                FormBorderStyle = FormBorderStyle.None;
                Opacity = 0;
                Hide();
                LogProvider.Instance.WriteToLog(
                    "Host window is hidden, visible = false, opacity = 0 and has style WS_EX_TOOLWINDOW (not shown in taskbar)",
                    TraceLevel.Verbose);
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // WS_EX_TOOLWINDOW; it is ORed into the base extended style so the existing style
                // bits are kept.
                const int wsExToolWindow = 0x00000080;

                CreateParams cp = base.CreateParams;
                cp.ExStyle |= wsExToolWindow; 
                return cp;
            }
        }

        private void CreateServiceHost()
        {
            using (new Footprint())
            {
                LogProvider.Instance.WriteToLog("[HOST] Create new service host", TraceLevel.Verbose);
                try
                {
                    // The current process ID is appended, so each agent gets its own endpoint; for
                    // PID 4321 the address is the base address followed by "4321".
                    string processAgentBaseAddress = ServiceUtil.ServiceBaseAddress + Process.GetCurrentProcess().Id;
                    LogProvider.Instance.WriteToLog("[HOST] Add new service endpoint on base address: " + processAgentBaseAddress, TraceLevel.Verbose);
                    var host = new ServiceHost(_agentService);
                    host.AddServiceEndpoint(typeof(contract.IAgentService), ServiceUtil.AgentBinding(), processAgentBaseAddress);
                    host.Opened += delegate
                                   {
                                        LogProvider.Instance.WriteToLog("[HOST] Communication channel to service endpoint successfully opened ...", TraceLevel.Verbose);
                                   };
                    host.Closed += delegate {
                                        LogProvider.Instance.WriteToLog("[HOST] Communication channel to service endpoint is closed ...", TraceLevel.Verbose);
                                    };
                    host.Faulted += delegate {
                                        LogProvider.Instance.WriteToLog("[HOST] Communication channel to service endpoint is faulted ...", TraceLevel.Verbose);
                                    };

                    LogProvider.Instance.WriteToLog("[HOST] Open channel ... ", TraceLevel.Verbose);
                    host.Open();
                }
                catch (Exception e)
                {
                    // If opening fails, the form still starts but no service is hosted; the error
                    // is shown in the box and logged.
                    logBox.AppendText(e.Message);
                    Log.LogException(e, "[HOST] Service Host creation failed");
                }
            }
        }

        private void LogChanged(string text)
        {
            WriteToOutputWnd(text);
        }

        private void WriteToOutputWnd(string trace)
        {
            DateTime now = DateTime.Now;
            string content = "<" + now.ToString("HH:mm:ss.fff") + "> " + trace + "\n";

            // Log events may arrive on worker threads; Invoke blocks the caller until the UI
            // thread has run the method again with the raw text, which then stamps its own time.
            if (logBox.InvokeRequired)
            {
                logBox.Invoke(new Action(() => WriteToOutputWnd(trace)));
                return;
            }

            logBox.AppendText(content);
            logBox.ScrollToCaret();
        }

        private void CheckWindowState(string[] args)
        {
            // Requires exactly three arguments and the literal, case-sensitive values; the first
            // argument is ignored, so "True" or a fourth argument leaves the window hidden.
            if (args.Length == 3 && args[1] == "ShowProcessAgentHostWindow" && args[2] == "true")
            {
                LogProvider.Instance.WriteToLog("Admin setting ShowProcessAgentHostWindow is set to true and host window should be visible", TraceLevel.Verbose);
                isVisible = true;
            }
        }
    }
}
