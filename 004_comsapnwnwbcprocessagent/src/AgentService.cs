using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceModel;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.processagent.contract;
using com.sap.nw.nwbc.processagent.utils;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.sqlite;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.processagent
{
    /// <summary>
    /// Implementation of agent service. Instance is shared for all calls.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
        IncludeExceptionDetailInFaults = true)]
    public class AgentService : IAgentService
    {
        public Action<string, TraceLevel> TraceAction;

        /// <summary>
        /// Because of InstanceContextMode.Single, these fields are shared by every client call for
        /// the lifetime of the agent.
        /// </summary>
        private readonly ClientProcRepository _procRepository;
        /// <summary>
        /// Data sources to clean once the last process has exited. ClearFilesOnExit keeps this list
        /// free of duplicates.
        /// </summary>
        private readonly List<DataSource> _clearFilesOnExit;
        /// <summary>
        /// Maps each registered PID to the OperationContext of its RegisterProcess call, and later
        /// callbacks to that client are taken from it. Entries are removed when the process exits,
        /// its channel faults, or a dispatch to it times out.
        /// </summary>
        private readonly Dictionary<int, OperationContext> _listOfClientChannels;

        public AgentService()
        {
            _procRepository = new ClientProcRepository(null);
            // OnProcExited removes the channel entry, updates session states and decides when the
            // agent exits.
            _procRepository.ProcExited += OnProcExited;
            _clearFilesOnExit = new List<DataSource>();
            _listOfClientChannels = new Dictionary<int, OperationContext>();
        }

        #region IAgentService Members

        /// <summary>
        ///  NWBC process was opened and informs the ProcessAgent about its existens with this method. The ProcessAgent will automatically close, as soon as 
        ///  there is no NWBC running.  
        /// </summary>
        /// <param name="procId">Process identifier of client process</param>
        public void RegisterProcess(int procId)
        {
            try
            {
                WriteTrace("[CLIENT PID:" + procId + "] <<<<<<<<<<<<<<<<<<<< RegisterProcess received <<<<<<<<<<<<<<<<<<<<", TraceLevel.Verbose);
                // Registering again for a known PID updates the repository entry instead of adding
                // one. If Add or Update returns false, the channel list stays untouched.
                if (!_procRepository.ContainsProcess(procId))
                {
                    if (_procRepository.Add(procId))
                    {
                        WriteTrace("New NWBC process with PID " + procId + " registered successfully");

                        #region faulted channel handling
                        // Only the first registration of a PID hooks Faulted. The handler removes
                        // the channel entry and marks the process as faulted in the repository.
                        OperationContext.Current.Channel.Faulted += (sender, args) =>
                        {
                            WriteTrace("[CLIENT PID:" + procId + "] " +
                                "Callback channel to client is in faulted state. Cannot be used anymore, need to remove channel from process", TraceLevel.Verbose);
                            RemoveFaultedChannel(procId);
                        };

                        // In add case add the client channel for upcoming callbacks
                        lock (_listOfClientChannels)
                            _listOfClientChannels.Add(procId, OperationContext.Current);
                        WriteTrace("Current state of the client channel: " + OperationContext.Current.Channel.State, TraceLevel.Verbose);
                        // GetClientChannel returns a callback only while the stored channel is
                        // Opened; otherwise the acknowledgement is skipped.
                        IClientCallback callbackChannel = GetClientChannel(procId);
                        if (callbackChannel != null)
                        {
                            callbackChannel.CommandReceived(procId, "RegisterProcess");
                        }
                        WriteTrace("An open communication object associated to the process with PID " + procId +
                                   " is added to the client list and can now be used to call back to this client", TraceLevel.Verbose);
                        #endregion faulted channel handling
                    }
                    else
                    {
                        WriteTrace("Failed to register NWBC process with PID " + procId, TraceLevel.Warning);
                    }
                }
                else
                {
                    if (_procRepository.Update(procId))
                    {
                        WriteTrace("Existing NWBC process with PID " + procId + " updated successfully");
                        // A channel entry still stored for this PID is replaced by the current one.
                        lock (_listOfClientChannels)
                            _listOfClientChannels[procId] = OperationContext.Current;
                        WriteTrace("Current state of the client channel: " + OperationContext.Current.Channel.State, TraceLevel.Verbose);
                        IClientCallback callbackChannel = GetClientChannel(procId);
                        if (callbackChannel != null)
                        {
                            callbackChannel.CommandReceived(procId, "RegisterProcess");
                        }
                        WriteTrace("An open communication object associated to the process with PID " + procId +
                                   " is added to the client list and can now be used to call back to this client", TraceLevel.Verbose);
                    }
                }
            }
            catch (Exception e)
            {
                // Every operation here catches its exceptions and logs them at Verbose, so clients
                // never receive a fault despite IncludeExceptionDetailInFaults.
                WriteTrace("Exception occured in RegisterProcess => " + e.Message, TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Method to call if trace level in BC process was changed. Logging sink in process agent will be triggered to be initialized again.
        /// </summary>
        /// <param name="procId">Process identifier of client process</param>
        /// <param name="traceLevel">New trace level</param>
        public void SetTraceLevel(int procId, TraceLevel traceLevel)
        {
            try
            {
                var callbackChannel = GetClientChannel(procId);
                if (callbackChannel != null)
                {
                    callbackChannel.CommandReceived(procId, "SetTraceLevel");
                }
                WriteTrace("[CLIENT PID:" + procId + "] <<<<<<<<<<<<<<<<<<<< SetTraceLevel received <<<<<<<<<<<<<<<<<<<<", TraceLevel.Verbose);

                // Trace level in process agent is updated, if level in client process was changed
                if (LogInfrastructure.TraceLevel != traceLevel)
                {
                    LogInfrastructure.TraceLevel = traceLevel;
                    WriteTrace(string.Format("TraceLevel changed to: {0}", traceLevel), TraceLevel.Verbose);
                }

                Log.StartLogging();
            }
            catch (Exception e)
            {
                WriteTrace("Exception occured in SetTraceLevel => " + e.Message, TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Each NWBC process informs the process agent about the ShellWnd handle. That is required in order to be able to send URL to one of the NWBC 
        /// process. Processes will be activated using bring to foreground mechanism.
        /// </summary>
        /// <param name="procId">Process identifier of client process</param>
        /// <param name="wndHandle">Window handle of client process</param>
        public void RegisterShellWnd(int procId, IntPtr wndHandle)
        {
            try
            {
                var callbackChannel = GetClientChannel(procId);
                if (callbackChannel != null)
                {
                    callbackChannel.CommandReceived(procId, "RegisterShellWnd");
                }
                WriteTrace("[CLIENT PID:" + procId + "] <<<<<<<<<<<<<<<<<<<< RegisterShellWnd received <<<<<<<<<<<<<<<<<<<<", TraceLevel.Verbose);

                if (_procRepository.AddWindow(procId, wndHandle))
                {
                    WriteTrace("New ShellWnd with handle " + wndHandle + " registered successfully for process with PID " + procId, TraceLevel.Verbose);
                }
            }
            catch (Exception e)
            {
                WriteTrace("Exception occured in RegisterShellWnd => " + e.Message, TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Unregisters the ShellWnd of a client process.
        /// </summary>
        /// <param name="procId">Process identifier of client process</param>
        /// <param name="wndHandle">Window handle of client process</param>
        public void UnregisterShellWnd(int procId, IntPtr wndHandle)
        {
            try
            {
                var callbackChannel = GetClientChannel(procId);
                if (callbackChannel != null)
                {
                    callbackChannel.CommandReceived(procId, "UnregisterShellWnd");
                }
                WriteTrace("[CLIENT PID:" + procId + "] <<<<<<<<<<<<<<<<<<<< UnregisterShellWnd received <<<<<<<<<<<<<<<<<<<<", TraceLevel.Verbose);

                if (_procRepository.RemoveWindow(procId, wndHandle))
                {
                    WriteTrace("ShellWnd with handle " + wndHandle + " removed successfully for process with PID " + procId, TraceLevel.Verbose);
                }
            }
            catch (Exception e)
            {
                WriteTrace("Exception occured in UnregisterShellWnd => " + e.Message, TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// In the case of more than one BC process (e.g. after connection editing) we need to know which one is active in order to be able
        /// to refresh the JumpList of the process, which is the active one.
        /// </summary>
        /// <param name="procId">Process identifier of client process</param>
        /// <param name="wndHandle">Window handle of client process</param>
        public void ShellWndActivated(int procId, IntPtr wndHandle)
        {
            try
            {
                var callbackChannel = GetClientChannel(procId);
                if (callbackChannel != null)
                {
                    callbackChannel.CommandReceived(procId, "ShellWndActivated");
                }
                WriteTrace("[CLIENT PID:" + procId + "] <<<<<<<<<<<<<<<<<<<< ShellWndActivated received <<<<<<<<<<<<<<<<<<<<", TraceLevel.Verbose);

                var activeProcID = _procRepository.ActiveProcess;
                // Repeated activations of the already active process send nothing; only a change
                // of the active process refreshes its jump list.
                if (activeProcID != procId) // Process was not active until now
                {
                    WriteTrace("Nwbc process with ID " + procId + " activated", TraceLevel.Verbose);
                    _procRepository.ActiveProcess = procId;

                    // Inform process window about changes in JumpList
                    WriteTrace("Need to inform new activated process window to change the taskbar/jumplist content", TraceLevel.Verbose);
                    IClientCallback updateJumpList = GetClientChannel(procId);
                    if (updateJumpList != null)
                    {
                        updateJumpList.RefreshJumpList(procId);
                    }
                }
            }
            catch (Exception e)
            {
                WriteTrace("Exception occured in ShellWndActivated => " + e.Message, TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Updates the connection data a process is connected with.
        /// </summary>
        /// <param name="procId">Process identifier of client process</param>
        /// <param name="connectionData">Data describing the connection of the process</param>
        public void UpdateConnection(int procId, ConnectionData connectionData)
        {
            try
            {
                var callbackChannel = GetClientChannel(procId);
                if (callbackChannel != null)
                {
                    callbackChannel.CommandReceived(procId, "UpdateConnection");
                }
                WriteTrace("[CLIENT PID:" + procId + "] <<<<<<<<<<<<<<<<<<<< UpdateConnection received <<<<<<<<<<<<<<<<<<<<", TraceLevel.Verbose);

                if (_procRepository.UpdateConnection(procId, connectionData))
                {
                    // connectionData may be null; the trace then leaves out the service ID and
                    // name.
                    WriteTrace(
                        connectionData != null
                            ? string.Format(
                                "Connection with UUID [{0}] and Name [{1}] updated successfully for process with PID {2}", connectionData.ServiceId,
                                connectionData.ConnectionName, procId)
                            : string.Format("Connection updated successfully for process with PID {0}", procId), TraceLevel.Verbose);
                }
                else
                {
                    WriteTrace("Connection not found", TraceLevel.Verbose);
                }
            }
            catch (Exception e)
            {
                WriteTrace("Exception occured in UpdateConnection => " + e.Message, TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Syncs the unique id of favorites, personas and settings properties between opened processes.
        /// </summary>
        /// <param name="procId">Process identifier of client process</param>
        /// <param name="serviceId">Services id of new connection profile</param>
        /// <param name="dataSource">Datasource id of new connection profile</param>
        public void SyncDataNeeded(int procId, string serviceId, DataSource dataSource, bool toSender)
        {
            try
            {
                var callbackChannel = GetClientChannel(procId);
                if (callbackChannel != null)
                {
                    callbackChannel.CommandReceived(procId, "SyncDataNeeded");
                }
                WriteTrace("[CLIENT PID:" + procId + "] <<<<<<<<<<<<<<<<<<<< SyncDataNeeded received <<<<<<<<<<<<<<<<<<<<", TraceLevel.Verbose);
                WriteTrace(string.Format("SyncDataNeeded(serviceId={0}, dataSource={1}, toSender={2})", serviceId, dataSource, toSender), 
                    TraceLevel.Verbose );

                // Cookies are never relayed to other processes, although the call is still
                // acknowledged above.
                if (dataSource != DataSource.Cookies)    // Exclude cookies for sync with other BC processes
                {
                    // Skip sending notification in order to avoid endless ping-pong in the service in both directions
                    bool skipOperation = SyncLock.IsLocked("SyncDataNeeded", procId, serviceId, dataSource);
                    if (!skipOperation)
                    {
                        foreach (int procIdKey in GetClientProcIds())
                        {
                            // With toSender true the originating process also receives SyncData;
                            // otherwise it is skipped.
                            if (procIdKey == procId && !toSender)
                            {
                                //skip calling back to the client, because he is the one who has raised the event in the first place
                                continue;
                            }

                            WriteTrace(
                                string.Format("[SERVICE] >>>>>>>>>>>>>>>>>>>> Send SyncData to BC process with ID {0} >>>>>>>>>>>>>>>>>>>>", procIdKey),
                                TraceLevel.Verbose);
                            IClientCallback putToClientChannel = GetClientChannel(procIdKey);
                            if (putToClientChannel != null)
                            {
                                // The recipient's PID is passed here, unlike
                                // ConfigPropertyChanged, which passes the originator's.
                                putToClientChannel.SyncData(procIdKey, serviceId, dataSource);
                            }
                        }
                    }
                    else
                    {
                        WriteTrace(
                            string.Format(
                                "[CLIENT PID:{0}] !!!!!!!!!!!!!!!!!!!! Skip operation, because dataSource is currently locked to prevent cycling !!!!!!!!!!!!!!!!!!!!",
                                procId), TraceLevel.Verbose);
                    }
                }
            }
            catch (Exception e)
            {
                WriteTrace("Exception occured in SyncDataNeeded => " + e.Message, TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// To sync changed properties between multiple NWBC processes 
        /// </summary>
        /// <param name="procId">Process identifier of client process</param>
        /// <param name="propertyId"></param>
        /// <param name="value"></param>
        public void ConfigPropertyChanged(int procId, int propertyId, string value)
        {
            try
            {
                var callbackChannel = GetClientChannel(procId);
                if (callbackChannel != null)
                {
                    callbackChannel.CommandReceived(procId, "ConfigPropertyChanged");
                }
                WriteTrace("[CLIENT PID:" + procId + "] <<<<<<<<<<<<<<<<<<<< ConfigPropertyChanged received <<<<<<<<<<<<<<<<<<<<", TraceLevel.Verbose);
                // The cast only makes the trace show the property name; an ID without an enum
                // member prints as its number.
                WriteTrace(string.Format("ConfigPropertyChanged(propertyId={0}, newValue={1})", (CfgEnums)propertyId, value), TraceLevel.Verbose);

                // Skip sending notification in order to avoid endless ping-pong in the service in both directions
                bool skipOperation = SyncLock.IsLocked("ConfigPropertyChanged", procId, propertyId);
                if (!skipOperation)
                {
                    foreach (int procIdKey in GetClientProcIds())
                    {
                        // The originator is always skipped here, since this operation has no
                        // toSender option.
                        if (procIdKey == procId)
                        {
                            //skip calling back to the client, because he is the one who has raised the event in the first place
                            continue;
                        }

                        WriteTrace(
                            string.Format("[SERVICE] >>>>>>>>>>>>>>>>>>>> Send ConfigPropertyChanged to BC process with ID {0} >>>>>>>>>>>>>>>>>>>>",
                                          procIdKey), TraceLevel.Verbose);
                        IClientCallback putToClientChannel = GetClientChannel(procIdKey);
                        if (putToClientChannel != null)
                        {
                            putToClientChannel.ConfigPropertyChanged(procId, propertyId, value);
                        }
                    }
                }
                else
                {
                    WriteTrace(
                        string.Format(
                            "[CLIENT PID:{0}] !!!!!!!!!!!!!!!!!!!! Skip operation, because property is currently locked to prevent cycling !!!!!!!!!!!!!!!!!!!!",
                            procId), TraceLevel.Verbose);
                }
            }
            catch (Exception e)
            {
                WriteTrace("Exception occured in ConfigPropertyChanged => " + e.Message, TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// The last NWBC process tells the ProcAgent to clear all local file of the given type.
        /// </summary>
        /// <param name="procId">Process identifier of client process</param>
        /// <param name="dataSource"></param>
        public void ClearFilesOnExit(int procId, DataSource dataSource)
        {
            try
            {
                var callbackChannel = GetClientChannel(procId);
                if (callbackChannel != null)
                {
                    callbackChannel.CommandReceived(procId, "ClearFilesOnExit");
                }
                WriteTrace("[CLIENT PID:" + procId + "] <<<<<<<<<<<<<<<<<<<< ClearFilesOnExit received <<<<<<<<<<<<<<<<<<<<", TraceLevel.Verbose);
                WriteTrace(
                    string.Format(
                        "Process Agent is marked to clear the local files of type {0} after all BC processes are closed.",
                        dataSource), TraceLevel.Verbose);
                // Only marks the type; nothing is deleted until the last process has exited. Marks
                // are never removed while the agent runs.
                if (!_clearFilesOnExit.Contains(dataSource))
                {
                    _clearFilesOnExit.Add(dataSource);
                }
            }
            catch (Exception e)
            {
                WriteTrace("Exception occured in ClearFilesOnExit => " + e.Message, TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// An URLHandler is connected and calls into the wcf channel in order to open an URL
        /// </summary>
        /// <param name="procId">Process identifier of client process</param>
        public void UrlHandlerConnected(int procId)
        {
            try
            {
                // Taken from the current call, not from the registered channels, so an
                // unregistered URL handler still gets the acknowledgement.
                IClientCallback clientChannel = OperationContext.Current.GetCallbackChannel<IClientCallback>();
                if (clientChannel != null)
                {
                    clientChannel.CommandReceived(procId, "UrlHandlerConnected");
                    WriteTrace(string.Format("[CLIENT PID:{0}] <<<<<<<<<<<<<<<<<<<< UrlHandlerConnected received <<<<<<<<<<<<<<<<<<<<", procId), TraceLevel.Verbose);
                }
            }
            catch (Exception e)
            {
                WriteTrace("Exception occured in UrlHandlerConnected => " + e.Message, TraceLevel.Verbose);
            }
        }

        /// <summary>
        /// Dispatches an external startup command to a running NWBC process with the same connection type.
        /// </summary>
        /// <param name="procId">Process identifier of client process</param>
        /// <param name="startupCmd">startup command as string</param>
        /// <param name="type">Type of the startup command</param>
        public bool DispatchExtStartup(int procId, string startupCmd, StartupType type)
        {
            try
            {
                // Uses the caller's own callback channel rather than the registry, so the
                // acknowledgement reaches a caller that never called RegisterProcess.
                IClientCallback clientChannel = OperationContext.Current.GetCallbackChannel<IClientCallback>();
                if (clientChannel != null)
                {
                    clientChannel.CommandReceived(procId, "DispatchExtStartup");
                    WriteTrace(string.Format("[CLIENT PID:{0}] <<<<<<<<<<<<<<<<<<<< DispatchExtStartup received <<<<<<<<<<<<<<<<<<<<", procId), TraceLevel.Verbose);

                    #region Use each BC client to check connection type of current startupCmd
                    // The first process with a matching connection type that reports handled wins.
                    // Candidates are tried in the dictionary's enumeration order, which is not a
                    // defined order.
                    foreach (var procIdKey in GetClientProcIds())
                    {
                        WriteTrace(
                            string.Format(
                                "[SERVICE] Check connection type of process {0} with given startup command before calling into client callback channel", procIdKey),
                            TraceLevel.Verbose);
                        if (_procRepository.IsSameConnectionType(procIdKey, startupCmd, type))
                        {
                            #region Try to let the fitting process handle the URL by its own

                            WriteTrace(string.Format("[SERVICE] >>>>>>>>>>>>>>>>>>>> Send TryExecStartupCmd to BC process with ID {0} >>>>>>>>>>>>>>>>>>>>",
                                          procIdKey), TraceLevel.Verbose);
                            IClientCallback putToClientChannel = GetClientChannel(procIdKey);
                            if (putToClientChannel != null)
                            {
                                // Limits how long one unresponsive client can hold up this call.
                                // Without it, the timeout already configured on the channel
                                // applies.
                                SetOperationTimeout(procIdKey, putToClientChannel, TimeSpan.FromSeconds(5));
                                // Exceptions other than a timeout leave the loop through the outer
                                // catch, so no further process is tried and false is returned.
                                try
                                {
                                    bool handled = putToClientChannel.TryExecStartupCmd(procId, startupCmd, type);
                                    if (handled)
                                    {
                                        // Use the interactive BC client which was able to process the current startup command, otherwise do nothing ...
                                        WriteTrace(
                                            string.Format("[SERVICE] The external startupCmd was successfully handled by NWBC process with ID {0}. " +
                                                          "We can return true to the caller process and finish this call.", procIdKey), TraceLevel.Verbose);
                                        WriteTrace(
                                            string.Format("[CLIENT PID:{0}] <<<<<<<<<<<<<<<<<<<< Result value of DispatchExtStartup to process with ID {1}: handled = true <<<<<<<<<<<<<<<<<<<<",
                                                          procId, procId), TraceLevel.Verbose);
                                        return true;
                                    }
                                    else
                                    {
                                        WriteTrace(
                                            string.Format("[SERVICE] The external startupCmd could not be handled by NWBC process with ID {0}", procIdKey),
                                            TraceLevel.Verbose);
                                    }
                                }
                                catch (TimeoutException)
                                {
                                    // normal timeout does not abort the client channel
                                    // => immediate abort the channel to the specific NWBC process!!!
                                    WriteTrace(
                                        string.Format(
                                            "[SERVICE] callbackChannel to process with ID {0} has thrown a timeout exception => Abort callbackChannel with state {1} and remove faulted channel from process !!!!!",
                                            procIdKey, _listOfClientChannels[procIdKey].Channel.State), TraceLevel.Verbose);
                                    // The trace above reads this process's entry from the
                                    // dictionary, so it has to run before the entry is removed.
                                    RemoveFaultedChannel(procIdKey);
                                    // The loop stops here: after a timeout no further
                                    // process is tried and the call returns false.
                                    break;
                                }
                            }

                            #endregion Try to let the fitting process handle the URL by its own
                        }
                        else // continue and try to let next BC process handle the startupCmd
                        {
                            WriteTrace(string.Format("[SERVICE] The external startupCmd has a different connection type as NWBC process with ID {0}. No need to call TryExecStartupCmd",
                                                     procIdKey), TraceLevel.Verbose);
                        }
                    }

                    #endregion Use each BC client to check connection type of current startupCmd
                }
            }
            catch (Exception e)
            {
                WriteTrace("[SERVICE] Exception occured in DispatchExtStartup => " + e.Message, TraceLevel.Verbose);
            }

            // Reached when no process matched or handled the command, after a timeout, after an
            // exception, or when no caller channel was available.
            WriteTrace("[SERVICE] The external startupCmd was not handled by any NWBC process. We return false to the caller process and finish this call.", TraceLevel.Verbose);
            WriteTrace(string.Format("[CLIENT PID:{0}] <<<<<<<<<<<<<<<<<<<< Result value of DispatchExtStartup to process with ID {1}: handled = false <<<<<<<<<<<<<<<<<<<<",
                                     procId, procId), TraceLevel.Verbose);
            return false;
        }

        #endregion

        #region protected members
        #region event handling methods
        /// <summary>
        /// Release callback channel for the proc with id when it exited.
        /// Exit the process agent when no clients are left.
        /// </summary>
        /// <param name="procId">The process id of the exited proc</param>
        private void OnProcExited(int procId)
        {
            // The entry may already be gone after a fault or timeout, hence the check.
            lock (_listOfClientChannels)
            {
                if (_listOfClientChannels.ContainsKey(procId))
                {
                    _listOfClientChannels.Remove(procId);
                    WriteTrace(string.Format("The callback object associated to the process with ID {0} is finally removed from the callback list", procId), TraceLevel.Verbose);
                }
            }

            var sessionDBLocation =
                ConfigManager.Instance.ReadValue<string>(CfgKeysDep.SQLITE_FILE_LOCATION);
            WriteTrace("Try to change Session states in the SQLite database with location = " + sessionDBLocation, TraceLevel.Verbose);
            // Runs for every exited process, not only for the last one.
            SqliteWrapper.ProcessExited(procId, sessionDBLocation);

            if (_procRepository.ProcessCount == 0)
            {
                // Exit is scheduled with a delay instead of happening at once, which gives the
                // recheck below a chance to see a newly registered process. The 5000 matches the
                // "5 sec" in the message text, so keep them in step.
                ProcAgentUi.Thread.BeginRun(
                    new Task(delegate(TaskState state, object[] args)
                        {
                            // An empty list skips cleanup. DataSource values without a case below,
                            // such as Cookies, are ignored.
                            if (_clearFilesOnExit != null && _clearFilesOnExit.Count > 0)
                            {
                                foreach (DataSource dataSource in _clearFilesOnExit)
                                {
                                    switch (dataSource)
                                    {
                                        case DataSource.Trace:
                                            WriteTrace("The last NWBC process was destroyed and we try to finally clear the trace files.", TraceLevel.Verbose);
                                            LogInfrastructure.DeleteTraces(true);
                                            break;
                                        case DataSource.Cache:
                                            WriteTrace("The last NWBC process was destroyed and we try to finally clear the local Business Client cache files.", TraceLevel.Verbose);
                                            CacheManagerFactory.CleanUpLocalCache();
                                            break;
                                        case DataSource.PersistedCache:
                                            WriteTrace("The last NWBC process was destroyed and we try to finally clear the Edge cache files.", TraceLevel.Verbose);
                                            CacheManagerFactory.CleanUpEdgeCache();
                                            break;
                                    }
                                }
                            }

                            // Checked again because a process may have registered during the
                            // delay; in that case the agent keeps running.
                            if (_procRepository.ProcessCount == 0)
                            {
                                WriteTrace("Point of no return => ProcessAgent process will automatically be killed.", TraceLevel.Verbose);
                                // Kill ends the agent at once; neither the service host nor the
                                // form is closed first.
                                Process.GetCurrentProcess().Kill();
                            }
                            else
                            {
                                WriteTrace("Skip closing process agent, because a new process was added in the meantime", TraceLevel.Verbose);
                            }
                        }),
                    5000,
                    "The last SAP BC process was destroyed. Process Agent will be closed in 5 sec.");
            }
        }
        #endregion event handling methods

        /// <summary>
        /// Returns the callback channel of the given process, if its operation context is open; otherwise null.
        /// </summary>
        private IClientCallback GetClientChannel(int procId)
        {
            lock (_listOfClientChannels)
            {
                if (_listOfClientChannels.ContainsKey(procId))
                {
                    CommunicationState state = _listOfClientChannels[procId].Channel.State;
                    // Any other state returns null while the entry stays in the dictionary; callers
                    // treat null as "skip this client".
                    if (state == CommunicationState.Opened)
                    {
                        return _listOfClientChannels[procId].GetCallbackChannel<IClientCallback>();
                    }
                    else
                    {
                        WriteTrace(string.Format("Communication state of operation context for client with process ID {0} is wrong: {1}", procId, state), TraceLevel.Verbose);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a copy of the registered process IDs.
        /// </summary>
        private List<int> GetClientProcIds()
        {
            lock (_listOfClientChannels)
            {
                return new List<int>(_listOfClientChannels.Keys);
            }
        }

        /// <summary>
        /// Sets the operation timeout of the callback channel to a client process.
        /// </summary>
        private void SetOperationTimeout(int procId, IClientCallback callbackChannel, TimeSpan timeout)
        {
            // If the callback object is not an IClientChannel, nothing is set and the channel
            // keeps whatever timeout it already had.
            IClientChannel clientChannel = callbackChannel as IClientChannel;
            if (clientChannel != null) // Put read timeout to client callback
            {
                WriteTrace(string.Format("Set operation timeout for the callback channel of client with process ID {0} to {1} seconds",
                                    procId, timeout.Seconds), TraceLevel.Verbose);
                clientChannel.OperationTimeout = timeout;
            }
        }

        /// <summary>
        /// Sometimes we have to close callback channels to a SAP BC process as an emergency exit, e.g. we were not able to transmit an external url to open to a SAP BC process = we need to do this for the next time.
        /// </summary>
        private void RemoveFaultedChannel(int procId)
        {
            WriteTrace(
                string.Format(
                    "[CLIENT PID:{0}] !!!!!!!!!!!!!!!!!!!! Remove faulted callback channel !!!!!!!!!!!!!!!!!!!!",
                    procId), TraceLevel.Verbose);
            // When this is reached from the Faulted event, the channel is no longer Opened.
            // GetClientChannel then returns null, Abort is skipped and only the bookkeeping below
            // runs.
            IClientCallback callbackChannel = GetClientChannel(procId);
            if (callbackChannel != null)
            {
                // abort to clean up the channel and don't expect the client to call close itself.
                ((ICommunicationObject)callbackChannel).Abort();
                WriteTrace("[SERVICE] Call Abort of the callbackChannel.", TraceLevel.Verbose);
            }

            _procRepository.SetChannelFaulted(procId, true);
            // Dictionary.Remove on a missing key just returns false, so removing the same PID a
            // second time does no harm.
            lock (_listOfClientChannels)
                _listOfClientChannels.Remove(procId);
            WriteTrace(
                string.Format("[SERVICE] Closed callback channel und removed faulted channel from process with ID {0}",
                              procId), TraceLevel.Verbose);
        }
        #endregion protected members

        #region private members
        /// <summary>
        /// Calls that omit the level, like the registration success messages, log at Verbose.
        /// </summary>
        internal static void WriteTrace(string trace, TraceLevel level = TraceLevel.Verbose)
        {
            LogProvider.Instance.WriteToLog(trace, level);
        }
        #endregion private members
    }
}
