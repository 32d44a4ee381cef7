using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.processagent.contract;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.util.trace;

namespace NWBC
{
    /// <summary>
    /// Receives the process agent's calls to this client and traces them: the console start has no jump list and
    /// no views of shared data, and takes no startup commands from other processes.
    /// </summary>
    class AgentListener : IClientListener
    {
        public void CommandReceived(string cmdName)
        {
            Log.Verbose("Process agent: command received: ", cmdName);
        }

        public void RefreshJumpList()
        {
            Log.Verbose("Process agent: refresh the jump list");
        }

        public void SyncData(string serviceId, DataSource dataSource)
        {
            Log.Verbose("Process agent: data changed: ", serviceId, " ", dataSource);
        }

        public void ConfigPropertyChanged(int propertyId, string sNewValue)
        {
            Log.Verbose("Process agent: option ", propertyId, " changed to ", sNewValue);
        }

        public bool TryExecStartupCmd(string startupCmd, StartupType type)
        {
            Log.Verbose("Process agent: startup command not taken: ", startupCmd);
            return false;
        }
    }
}
