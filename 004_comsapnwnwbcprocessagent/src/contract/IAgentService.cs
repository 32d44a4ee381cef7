/*
 * Defines a duplex WCF contract between an NWBC client and the process agent. Clients call
 * IAgentService and identify themselves by process ID, and the agent pushes events back through
 * IClientCallback on the same session. Every service operation is request-reply, so callers block
 * until the agent finishes and they see faults, while most callbacks are one-way. IClientListener
 * mirrors the callback methods without the process ID parameter.
 */
using System.Diagnostics;
using System.ServiceModel;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.processagent.utils;
using com.sap.nw.nwbc.remoting.implementation;

namespace com.sap.nw.nwbc.processagent.contract
{

    /// <summary>
    /// SessionMode.Required together with a CallbackContract makes this a duplex, sessionful
    /// contract, so the binding must support sessions, and the agent can reach a client only over
    /// the channel that client opened.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IClientCallback))]
    public interface IAgentService
    {

        [OperationContract(IsOneWay = false)]
        void RegisterProcess(int procId);
        
        [OperationContract(IsOneWay = false)]
        void SetTraceLevel(int procId, TraceLevel traceLevel);

        /// <summary>
        /// Handles are sent as nint, a pointer-sized integer, so they mean something only to
        /// processes on the same machine.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void RegisterShellWnd(int procId, nint wndHandle);

        [OperationContract(IsOneWay = false)]
        void UnregisterShellWnd(int procId, nint wndHandle);

        [OperationContract(IsOneWay = false)]
        void ShellWndActivated(int procId, nint wndHandle);

        [OperationContract(IsOneWay = false)]
        void UpdateConnection(int procId, ConnectionData connectionData);

        [OperationContract(IsOneWay = false)]
        void SyncDataNeeded(int procId, string serviceId, DataSource dataSource, bool toSender);

        [OperationContract(IsOneWay = false)]
        void ConfigPropertyChanged(int procId, int propertyId, string value);

        [OperationContract(IsOneWay = false)]
        void ClearFilesOnExit(int procId, DataSource dataSource);

        [OperationContract(IsOneWay = false)]
        void UrlHandlerConnected(int procId);

        [OperationContract(IsOneWay = false)]
        bool DispatchExtStartup(int procId, string startupCmd, StartupType type);
    }

    /* Callback contract for ProcessAgent to client */
    [ServiceContract]
    public interface IClientCallback
    {
        [OperationContract(IsOneWay = true)]
        void CommandReceived(int procId, string cmdName);

        [OperationContract(IsOneWay = true)]
        void RefreshJumpList(int procId);

        [OperationContract(IsOneWay = true)]
        void SyncData(int procId, string serviceId, DataSource dataSource);

        [OperationContract(IsOneWay = true)]
        void ConfigPropertyChanged(int procId, int propertyId, string sNewValue);

        /// <summary>
        /// This callback is two-way because it returns a bool, and WCF allows one-way operations
        /// only when they return void.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        bool TryExecStartupCmd(int procId, string startupCmd, StartupType type);
    }

    public interface IClientListener
    {
        void CommandReceived(string cmdName);

        void RefreshJumpList();

        void SyncData(string serviceId, DataSource dataSource); 

        void ConfigPropertyChanged(int propertyId, string sNewValue);

        bool TryExecStartupCmd(string startupCmd, StartupType type);
    }
}
