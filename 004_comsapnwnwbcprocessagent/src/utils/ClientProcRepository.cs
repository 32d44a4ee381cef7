using System;
using System.Collections.Generic;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace com.sap.nw.nwbc.processagent.utils
{
    /// <summary>
    /// Repository for storing and controlling all currently running NWBC instances.
    /// </summary>
    public class ClientProcRepository
    {
        //member variables
        private readonly Dictionary<int, ProcData> _processDictionary;
        /// <summary>
        /// Raised after an exited process has already been removed from the repository, with the ID
        /// of that process.
        /// </summary>
        public Action<int> ProcExited;
        public Action<string, TraceLevel> TraceAction;

        /// <summary>
        /// Constructor. Optionally sets the process name which is allowed to register, otherwise NWBC is used.
        /// </summary>
        public ClientProcRepository(string? procNameToCheck = null)
        {
            // Not thread-safe by itself. Every access locks on it, since the Exited handler
            // runs on a different thread than the registration calls.
            _processDictionary = new Dictionary<int, ProcData>();

            // A null or unset name falls back to the default process name, so the name check in
            // Add always has something to compare against.
            if (procNameToCheck.IsSet())
            {
                _procNameToCheck = procNameToCheck;
            }
            else
            {
                _procNameToCheck = AgentUtil.NwbcProcessName;
            }
            
        }

        /// <summary>
        /// Add a new nwbc process ID to the process directory. Whenever an NWBC starts, the client shell 
        /// needs to call this method in order to be registered for callbacks
        /// </summary>
        /// <param name="procId"></param>
        /// <returns></returns>
        public bool Add(int procId)
        {
            // TRACE
            lock (_processDictionary)
            using (new Footprint())
            {
                try
                {
                    // Negative IDs and IDs already registered are rejected. A duplicate Add only
                    // traces and returns false, and it does not re-activate the process.
                    if (!_processDictionary.ContainsKey(procId) && procId >= 0)
                    {
                        
                        // GetProcessById throws when no process has this ID. The catch below turns
                        // that into a false return, so nothing is added.
                        ProcData newProcData = new ProcData
                        {
                            ProcessId = procId,
                            ActiveConnection = null,
                            ShellWindows = new List<nint>(),
                            NwbcProcess = Process.GetProcessById(procId)
                        };

                        ////////////////////////////////////////////////////////////////////////
                        // The process name must be NWBC, an external can not login or register!
                        if (newProcData.NwbcProcess.ProcessName.ToLower() != _procNameToCheck.ToLower())
                        {
                            // Rejected processes are never stored and never get an Exited handler
                            // attached.
                            LogProvider.WriteTrace($"New process with ID = {procId} and name = {newProcData.NwbcProcess.ProcessName} is not allowed to be registered. We block this process.", TraceLevel.Warning);
                            return false;
                        }
                        
                        // Exited only fires when EnableRaisingEvents is true. Without it the entry
                        // would stay behind after the client ends.
                        newProcData.NwbcProcess.EnableRaisingEvents = true;
                        newProcData.NwbcProcess.Exited += OnNwbcProcessExited;


                        // Used only for the trace. An empty string means the file version could
                        // not be read.
                        string procMajorVersion = AgentUtil.GetMajorVersionFromProcess(newProcData.NwbcProcess);
                        _processDictionary.Add(procId, newProcData);
                        LogProvider.WriteTrace($"New process with ID = {procId} and name = {newProcData.NwbcProcess.ProcessName} and MajorVersion = {procMajorVersion} successfully registered in Process Agent. Current process count = {_processDictionary.Count}", TraceLevel.Verbose);

                        // A newly registered process always becomes the active one, and every
                        // other entry loses its active flag.
                        ActiveProcess = procId;
                        PseudoTrace();
                        return true;
                    }

                    LogProvider.WriteTrace("NWBC process with ID = " + procId + " already registered in Process Agent");
                }
                catch (Exception ex)
                {
                    LogProvider.WriteTrace("Failed to catch and add new Nwbc process in process agent: " + ex.Message, TraceLevel.Error);
                }
                
                return false; // add process unsuccessful
            }
        }

        /// <summary>
        /// Update an existing nwbc process ID to the process directory. 
        /// </summary>
        /// <param name="procId"></param>
        /// <returns></returns>
        public bool Update(int procId)
        {
            // TRACE
            lock (_processDictionary)
            using (new Footprint())
            {
                try
                {
                    if (_processDictionary.ContainsKey(procId))
                    {
                        // Update clears the faulted flag and makes the process active. It is the
                        // way back for an instance whose channel was marked faulted.
                        ProcData curProcData = _processDictionary[procId];
                        if(curProcData.IsFaulted)
                        {
                            LogProvider.WriteTrace($"Changed faulted state from existing process with ID = {procId} and name = {curProcData.NwbcProcess.ProcessName} from true to false. Current process count = {_processDictionary.Count}", TraceLevel.Verbose);
                        }
                        _processDictionary[procId].IsFaulted = false;

                        ActiveProcess = procId;
                        PseudoTrace();
                        return true;
                    }

                    LogProvider.WriteTrace("NWBC process with ID = " + procId + " not registered in Process Agent. Cannot update states.");
                }
                catch (Exception ex)
                {
                    LogProvider.WriteTrace("Failed to catch and update Nwbc process in process agent: " + ex.Message, TraceLevel.Error);
                }

                return false;
            }
        }

        /// <summary>
        /// Remove an nwbc process ID from the process directory.
        /// </summary>
        /// <param name="procId"></param>
        /// <returns></returns>
        public bool Remove(int procId)
        {
            // TRACE
            lock (_processDictionary)
            using (new Footprint())
            {
                // The handler is detached before removal, so a later Exited event cannot call
                // Remove again for the same ID.
                if (_processDictionary.ContainsKey(procId) && procId >= 0)
                {
                    _processDictionary[procId].NwbcProcess.Exited -= OnNwbcProcessExited;
                    _processDictionary.Remove(procId);
                    LogProvider.WriteTrace("NWBC process with ID = " + procId + " unregistered from Process Agent. Current process count = " + _processDictionary.Count);
                    PseudoTrace();
                    return true;
                }
                return false; // remove process unsuccessful
            }
        }

        /// <summary>
        /// Returns if the given proc id is already known by the ProcessAgent.
        /// </summary>
        /// <param name="procId"></param>
        /// <returns></returns>
        public bool ContainsProcess(int procId)
        {
            lock (_processDictionary)
            return _processDictionary.ContainsKey(procId);
        }

        /// <summary>
        /// Add a new shell window handle of an NWBC instance to the corresponding process. 
        /// An NWBC instance can either register itself or can be registered from the outside (e.g. NwbcHost.exe)
        /// </summary>
        /// <param name="procId"></param>
        /// <param name="wndHandle"></param>
        /// <returns></returns>
        public bool AddWindow(int procId, nint wndHandle)
        {
            // TRACE
            lock (_processDictionary)
            using (new Footprint())
            {
                if (_processDictionary.ContainsKey(procId) && procId >= 0)
                {
                    // Duplicate handles are not filtered. Adding the same handle twice stores it
                    // twice, and RemoveWindow then removes only one copy.
                    _processDictionary[procId].ShellWindows.Add(wndHandle);
                    LogProvider.WriteTrace("New NWBC shell window with handle = " + wndHandle
                                           + " added to existing process Id " + procId + ". Current window count = "
                                           + _processDictionary[procId].ShellWindows.Count);
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Remove a shell window handle of an NWBC instance from the corresponding process.
        /// </summary>
        /// <param name="procId"></param>
        /// <param name="wndHandle"></param>
        /// <returns></returns>
        public bool RemoveWindow(int procId, nint wndHandle)
        {
            // TRACE
            lock (_processDictionary)
            using (new Footprint())
            {
                if (_processDictionary.ContainsKey(procId) && procId >= 0)
                {
                    ProcData procData = _processDictionary[procId];
                    if (procData != null && procData.ShellWindows.Contains(wndHandle))
                    {
                        procData.ShellWindows.Remove(wndHandle);
                        LogProvider.WriteTrace("NWBC shell window with handle = " + wndHandle
                                               + " removed from existing process Id " + procId + ". Current window count = "
                                               + _processDictionary[procId].ShellWindows.Count);
                        return true;
                    }
                }
                
                return false;
            }
        }

        /// <summary>
        /// Update the current connection (login/lougoff etc.) of the NWBC instance and thus of the corresponding 
        /// process. Default callbacks can be checked which depend on the process agent (refresh startMenu etc.).
        /// </summary>
        /// <param name="procId"></param>
        /// <param name="connectionData"></param>
        /// <returns></returns>
        public bool UpdateConnection(int procId, ConnectionData connectionData)
        {
            // TRACE
            lock (_processDictionary)
            using (new Footprint())
            {
                if (_processDictionary.ContainsKey(procId) && procId >= 0)
                {
                    // This is the previous connection, kept so that changes can be traced before
                    // it is overwritten below.
                    ConnectionData connData = _processDictionary[procId].ActiveConnection;

                    // The overview is traced only on a new connect or a disconnect. Field changes
                    // on an existing connection are traced line by line instead.
                    bool traceOverview = false;
                    // We get new connection data, reallocated or unchanged connections will be set
                    if (connectionData != null)
                    {
                        // Is there an existing one?
                        if (connData == null)
                        {
                            LogProvider.WriteTrace($"NWBC with process ID {procId} successfully connected to system {connectionData.SystemId}.");
                            LogProvider.WriteTrace($"\n--------------------------");
                            LogProvider.WriteTrace($"Connection Data:");
                            LogProvider.WriteTrace(connectionData.ToString());
                            LogProvider.WriteTrace($"--------------------------");
                            traceOverview = true;
                        }
                        else
                        {
                            if (connData.ServiceId != connectionData.ServiceId)
                            {
                                LogProvider.WriteTrace("ServiceId changed: Old(" + connData.ServiceId + ") ====> New(" + connectionData.ServiceId + ")");
                            }
                            if (connData.SystemId != connectionData.SystemId)
                            {
                                LogProvider.WriteTrace("SystemId changed: Old(" + connData.SystemId + ") ====> New(" + connectionData.SystemId + ")");
                            }
                            if (connData.ConnectionName != connectionData.ConnectionName)
                            {
                                LogProvider.WriteTrace("ConnectionName changed: Old(" + connData.ConnectionName + ") ====> New(" + connectionData.ConnectionName + ")");
                            }
                            if (connData.Client != connectionData.Client)
                            {
                                LogProvider.WriteTrace("Client changed: Old(" + connData.Client + ") ====> New(" + connectionData.Client + ")");
                            }
                            if (connData.Type != connectionData.Type)
                            {
                                LogProvider.WriteTrace($"ConnectionType changed: Old({connData.Type}) ====> New({connectionData.Type})");
                            }
                            if (connData.Url != connectionData.Url)
                            {
                                LogProvider.WriteTrace("Url changed: Old(" + connData.Url + ") ====> New(" + connectionData.Url + ")");
                            }
                            if (connData.User != connectionData.User)
                            {
                                LogProvider.WriteTrace("User changed: Old(" + connData.User + ") ====> New(" + connectionData.User + ")");
                            }
                            if (connData.Language != connectionData.Language)
                            {
                                LogProvider.WriteTrace("Language changed: Old(" + connData.Language + ") ====> New(" + connectionData.Language + ")");
                            }
                        }
                    }
                    else
                    {
                        // Make a log entry for disconnect
                        string systemId = connData != null ? connData.SystemId : "unknown";
                        string connectionName = connData != null ? connData.ConnectionName : "unknown";
                        LogProvider.WriteTrace($"NWBC with process ID {procId} logged off from system {systemId} and disconnected from connection {connectionName}.");
                        traceOverview = true;
                    }

                    // Null is stored as-is and marks the instance as disconnected.
                    _processDictionary[procId].ActiveConnection = connectionData;

                    if(traceOverview)
                    {
                        PseudoTrace();
                    }
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Returns if the startCmd can be executed by the given nwbc process.
        /// </summary>
        /// <param name="procId"></param>
        /// <param name="startupCmd"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public bool IsSameConnectionType(int procId, string startupCmd, StartupType type)
        {
            // TRACE
            lock (_processDictionary)
            using (new Footprint("procId=", procId, " type=", type))
            {
                // A null or unset command, or an unknown process, falls through to false.
                if (_processDictionary.ContainsKey(procId) && startupCmd.IsSet())
                {
                    ConnectionData connData = _processDictionary[procId].ActiveConnection;

                    if (connData == null)
                    {
                        LogProvider.WriteTrace($"No active connection found for process ID {procId} => Cannot check connection type");
                        return false;
                    }

                    // Compare types only, if external startup and nwbc connection type is external!
                    if (type == StartupType.ExtStartup && connData.Type == model.runtime.ConnectionType.Sap_Test_At_RunTime)
                    {
                        LogProvider.WriteTrace($"Startup type = {type} and connection type for process ID {procId} = {connData.Type} => Equal");
                        return true;
                    }
                    else if (type == StartupType.TransactionCode && connData.Type != model.runtime.ConnectionType.Sap_Test_At_RunTime)
                    {
                        try
                        {
                            // Create new SapNwbcUrl which is used to determine the connection type!
                            SapNwbcUrl sapNwbcUrl = new SapNwbcUrl(startupCmd);

                            // Only these pairs count as equal: GUI for HTML with Abap, portal
                            // content at runtime with Fiori, and portal content with Portal. Any
                            // other combination returns false.
                            bool isEqual = false;
                            if (connData.Type == model.runtime.ConnectionType.Sap_Gui_for_HTML
                                && sapNwbcUrl.ConnectionType == ConnectionType.Abap)
                            {
                                isEqual = true;
                            }
                            else if (connData.Type == model.runtime.ConnectionType.Portal_Content_At_Runtime
                                     && sapNwbcUrl.ConnectionType == ConnectionType.Fiori)
                            {
                                isEqual = true;
                            }
                            else if (connData.Type == model.runtime.ConnectionType.Portal_Content
                                     && sapNwbcUrl.ConnectionType == ConnectionType.Portal)
                            {
                                isEqual = true;
                            }

                            LogProvider.WriteTrace($"Startup type = {type}, connection type for process ID {procId} = {connData.Type} and connection type of SapNwbcUrl = {sapNwbcUrl.ConnectionType} => Equal = {isEqual}");

                            return isEqual;
                        }
                        catch (Exception ex)
                        {
                            // A command that cannot be parsed as a SapNwbcUrl ends here and the
                            // method returns false.
                            LogProvider.WriteTrace("ArgumentException in IsSameConnectionType: " + ex.Message);
                        }
                    }
                    else
                    {
                        LogProvider.WriteTrace($"Startup type = {type} connection type for process ID {procId} = {connData.Type} => different");
                    }
                }
            }
          
            return false;
        }

        /// <summary>
        /// Set the channel faulted state of the corresponding process directory. This method is called from the client
        /// controller in order to set the faulted state of an nwbc instance.
        /// </summary>
        /// <param name="procId"></param>
        /// <param name="isFaulted"></param>
        public void SetChannelFaulted(int procId, bool isFaulted)
        {
            // TRACE
            lock (_processDictionary)
            using (new Footprint("procId=", procId, " isFaulted=", isFaulted))
            {
                // Is the process still known?
                if (_processDictionary.ContainsKey(procId) && procId >= 0)
                {
                    // Unknown or negative IDs are ignored without any trace.
                    _processDictionary[procId].IsFaulted = isFaulted;
                    LogProvider.WriteTrace($"Channel faulted state for process ID {procId} set to {isFaulted}");
                }
            }
        }

        /// <summary>
        /// Register or get active NWBC instance for ui driven startup. Only one active instance is allowed at a time.
        /// </summary>
        public int ActiveProcess
        {
            // Returns the first entry flagged active. 0 means no process is active.
            get
            {
                    // Look for the active lock object
                    lock (_processDictionary)
                    foreach (ProcData lockObject in _processDictionary.Values)
                    {
                        // This is the active client
                        if (lockObject.IsActive)
                        {
                            return lockObject.ProcessId;
                        }
                    }
                return 0; // no current active process
            }
            // Setting an ID that is not registered, such as 0, clears the active flag on every
            // entry.
            set
            {
                int procId = value;

                // Disable current active proc
                lock (_processDictionary)
                foreach (ProcData lockObject in _processDictionary.Values)
                {
                    lockObject.IsActive = lockObject.ProcessId == procId;
                }

                LogProvider.WriteTrace($"New active process set in procHandler => {procId}");
            }
        }

        /// <summary>
        /// Get the current process count (number of NWBC instances). The count corresponds to the number of callbacks 
        /// needed in order to refresh the start menu and jump list. Window-specific processes or sequences can cause
        /// a different number of window handles (e.g. if new nwbc is started, the connection is needed first etc.)
        /// </summary>
        public int ProcessCount => _processDictionary.Count;

        //event handler
        /// <summary>
        /// Event handler of win 32 process which tells the callback that an NWBC instance has disappear (user closed the client, crash etc.).
        /// This function calls appropriate functions to release all member variables of the corresponding process and removes all references.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnNwbcProcessExited(object? sender, EventArgs e)
        {
            // The sender is the Process object the handler was attached to in Add. This runs on a
            // thread-pool thread, not on the caller's thread.
            Process proc = (Process)sender;

            LogProvider.WriteTrace("Nwbc process with ID " + proc.Id + " has exited");
            Remove(proc.Id);
            // Subscribers are notified after the entry is gone, so GetProcData already returns
            // null for this ID.
            ProcExited?.Invoke(proc.Id);
        }

        // For internal use only!
        internal ProcData GetProcData(int procId)
        {
            // Returns null for unknown IDs instead of throwing.
            lock (_processDictionary)
            return _processDictionary.ContainsKey(procId) ? _processDictionary[procId] : null;
        }

        /// <summary>
        /// Writes one line per registered process as a Verbose trace.
        /// </summary>
        private void PseudoTrace()
        {
            string finalText = "\n\n############################# OVERVIEW #############################";
            foreach (ProcData proc in _processDictionary.Values)
            {
                string conn = proc.ActiveConnection != null ? proc.ActiveConnection.ConnectionName : "not connected";
                string type = proc.ActiveConnection != null ? proc.ActiveConnection.Type.ToString() : "-";
                finalText += $"\nPID={proc.ProcessId}; ActiveConnection={conn}; Type={type}; Open windows={proc.ShellWindows.Count};";
            }
            finalText += "\n#####################################################################\n\n";
            
            LogProvider.WriteTrace(finalText);
        }

        private string _procNameToCheck;
    }

    public class ConnectionData
    {
        public string ServiceId;
        public string SystemId;
        public string ConnectionName;
        public model.runtime.ConnectionType Type;
        public string Url;
        public string User;
        public string Client;
        public string Language;

        /// <summary>
        /// The connection's fields, one per line.
        /// </summary>
        public override string ToString()
        {
            string str = "ServiceId = " + ServiceId + "\n";
            str += "SystemId = " + SystemId + "\n";
            str += "Name = " + ConnectionName + "\n";
            str += "Type = " + Type.ToString() + "\n";
            str += "Url = " + Url + "\n";
            str += "User = " + User + "\n";
            str += "Client = " + Client + "\n";
            str += "Language = " + Language + "\n";
            return str;
        }
    }
}
