/*
 * Connects this process to an agent service over a WCF duplex channel, passes the service's
 * callbacks on to a listener, and wraps the service's operations for local callers. OpenChannel
 * builds the factory and proxy, hooks the channel's Opened, Closed and Faulted events to the three
 * public actions, and opens it with a five-second operation timeout. Each outgoing wrapper calls
 * the service only while IsChannelReady holds, and otherwise only logs. Incoming IClientCallback
 * calls are forwarded to the IClientListener. Closing, a fault and CloseChannel all go through
 * ResetClient, which drops the channel, proxy and factory so that the next OpenChannel rebuilds
 * them.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.processagent.contract;
using com.sap.nw.nwbc.processagent.utils;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.processagent {
    /// <summary>
    /// This instance is passed to the duplex factory as the callback object, so the service's calls
    /// arrive on the callback methods below.
    /// </summary>
    public class AgentClient : IClientCallback {
        /// <summary>
        /// The target process id is appended to the base address as text, so procId 4711 gives the
        /// base address followed by 4711; the value is also kept for log and warning messages.
        /// </summary>
        private string                              _serviceEndpointBaseAddress;
        /// <summary>
        /// This is the same object as _clientChannel, seen through the service contract; the two
        /// are set together and cleared together.
        /// </summary>
        private IAgentService                       _agentServiceProxy;
        private IClientChannel                      _clientChannel;
        /// <summary>
        /// The factory is built once and reused by later OpenChannel calls until ResetClient aborts
        /// it and sets it to null; its endpoint address is fixed when it is created.
        /// </summary>
        private DuplexChannelFactory<IAgentService> _channelFactory;
        /// <summary>
        /// This value is sent as the first argument of every service call and tags each log line.
        /// </summary>
        private readonly int                        _curProcessId;
        /// <summary>
        /// May be null; each callback then does nothing, and TryExecStartupCmd answers false.
        /// </summary>
        private readonly IClientListener            _clientListener;

        /// <summary>
        /// These are plain delegate fields rather than events, invoked from the channel's state
        /// handlers with ?.Invoke, so leaving any of them unset is allowed.
        /// </summary>
        public Action CommunicationChannelReady, CommunicationChannelClosed, CommunicationChannelFaulted;

        public AgentClient(IClientListener listener) {
            _curProcessId   = AgentUtil.GetCurrentProcessId();
            _clientListener = listener;
        }

        /// <summary>
        /// Returns true when a channel is opened now or already exists. Returns false when creating
        /// or opening throws, or when the proxy is not an IClientChannel. No exception leaves this
        /// method.
        /// </summary>
        public bool OpenChannel(int procId) {
            using (new Footprint()) {
                try {
                    // The address is rebuilt on every call, but it only takes effect when the
                    // factory is created just below.
                    _serviceEndpointBaseAddress = ServiceUtil.ServiceBaseAddress + procId;
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("[CLIENT][PID:{0}] Try to create a new communication channel to service endpoint address {1}", _curProcessId, _serviceEndpointBaseAddress));
                    // Because an existing factory is reused, a call with a different procId keeps
                    // the earlier endpoint until ResetClient has cleared the factory.
                    if (_channelFactory == null) {
                        _channelFactory = new DuplexChannelFactory<IAgentService>(this, ServiceUtil.AgentBinding(), new EndpointAddress(_serviceEndpointBaseAddress));
                    }
                    // Both fields must be set for the channel to count as existing; a proxy
                    // without a channel leads to a fresh CreateChannel.
                    if (_agentServiceProxy == null || _clientChannel == null) {
                        _agentServiceProxy = _channelFactory.CreateChannel();
                        _clientChannel     = _agentServiceProxy as IClientChannel;
                        // If the proxy does not also implement IClientChannel, nothing is opened,
                        // and the method falls through to the warning and returns false.
                        if(_clientChannel != null) {
                            Log<Ambits.ProcessAgent>.Verbose(string.Format("[CLIENT][PID:{0}] Communication channel created with session ID {1}", _curProcessId, _clientChannel.SessionId));
                            // The handlers are attached before Open, so the Opened event raised by
                            // Open reaches CommunicationChannelReady before this method returns
                            // true.
                            _clientChannel.Opened += (e, ac) => {
                                Log<Ambits.ProcessAgent>.Verbose(string.Format("[CLIENT][PID:{0}] Communication service channel opened", _curProcessId));
                                CommunicationChannelReady?.Invoke();
                            };
                            // Closed and Faulted reset the client before notifying anyone. A
                            // listener that calls OpenChannel from these actions therefore starts
                            // from a new factory and channel.
                            _clientChannel.Closed += (e, ac) => {
                                Log<Ambits.ProcessAgent>.Verbose(string.Format("[CLIENT][PID:{0}] Communication service channel closed", _curProcessId));
                                ResetClient();
                                CommunicationChannelClosed?.Invoke();
                            };
                            _clientChannel.Faulted += (e, ac) => {
                                Log<Ambits.ProcessAgent>.Verbose(string.Format("[CLIENT][PID:{0}] Communication service channel faulted", _curProcessId));
                                ResetClient();
                                CommunicationChannelFaulted?.Invoke();
                            };
                            // Service calls that take longer than five seconds throw a timeout
                            // exception back to whoever called the wrapper, because the wrappers
                            // below do not catch exceptions.
                            _clientChannel.OperationTimeout = TimeSpan.FromSeconds(5);
                            Log<Ambits.ProcessAgent>.Verbose(string.Format("[CLIENT][PID:{0}] OperationTimeout of service channel set to 5 seconds.", _curProcessId));
                            // If Open throws, the catch block logs the message and the method
                            // returns false. The fields and handlers stay attached to the unopened
                            // channel.
                            _clientChannel.Open();
                            Log<Ambits.ProcessAgent>.Verbose(string.Format("[CLIENT][PID:{0}] Communication channel opened.", _curProcessId));
                            return true;
                        }
                    } else {
                        // Returns true whatever state the existing channel is in; the wrappers
                        // rely on IsChannelReady, not on this result, before calling the service.
                        Log<Ambits.ProcessAgent>.Verbose(string.Format("[CLIENT][PID:{0}] Communication channel with session ID {1} already exists. State = {2}", _curProcessId, _clientChannel.SessionId, _clientChannel.State));
                        return true;
                    }
                } catch (Exception ex) {
                    // Only the exception message is kept. Control then falls through to the
                    // warning and the false return.
                    Log<Ambits.ProcessAgent>.Verbose(ex.Message);
                }
                Log<Ambits.ProcessAgent>.Warn(string.Format("[CLIENT][PID:{0}] Not possible to connect to the service endpoint with address {1}.", _curProcessId, _serviceEndpointBaseAddress));
                return false;
            }
        }

        public void CloseChannel() {
            using (new Footprint()) {
                try {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("[CLIENT][PID:{0}] Close the communication channel to service endpoint with address {1}", _curProcessId, _serviceEndpointBaseAddress));
                    // A successful Close raises the Closed event, whose handler already resets the
                    // client and fires CommunicationChannelClosed. The reset that follows then
                    // finds the channel fields null, or, when there was no channel at all, it
                    // still aborts the factory.
                    _clientChannel?.Close();
					// If Close throws, this reset is skipped and the exception is only logged, so
					// the fields keep their current values.
					ResetClient();
                } catch (Exception ex) {
                    Log<Ambits.ProcessAgent>.LogException(ex, string.Format("[CLIENT][PID:{0}] Failed while closing a channel to the service endpoint with address {1}", _curProcessId, _serviceEndpointBaseAddress));
                }
            }
        }

        #region Callback methods

        /// <summary>
        /// In every callback, procId is used only in the log line; the listener receives the
        /// remaining arguments.
        /// </summary>
        public void CommandReceived(int procId, string cmdName) {
            Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] <<<<<<<<<<<<<<<<<<<< ProcessAgent service has successfully received the command {1} <<<<<<<<<<<<<<<<<<<<", procId, cmdName));
            _clientListener?.CommandReceived(cmdName);
        }

        public void RefreshJumpList(int procId) {
            Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] <<<<<<<<<<<<<<<<<<<< RefreshJumpList received <<<<<<<<<<<<<<<<<<<<", procId));
            _clientListener?.RefreshJumpList();
        }

        public void SyncData(int procId, string serviceId, DataSource dataSource) {
            Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] <<<<<<<<<<<<<<<<<<<< SyncData received <<<<<<<<<<<<<<<<<<<<", procId));
            _clientListener?.SyncData(serviceId, dataSource);
        }

        public void ConfigPropertyChanged(int procId, int propertyId, string sNewValue) {
            Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] <<<<<<<<<<<<<<<<<<<< ConfigPropertyChanged received <<<<<<<<<<<<<<<<<<<<", procId));
            _clientListener?.ConfigPropertyChanged(propertyId, sNewValue);
        }

        /// <summary>
        /// Unlike the other callbacks, this one returns an answer to the service: false when no
        /// listener is set, otherwise the listener's own result.
        /// </summary>
        public bool TryExecStartupCmd(int procId, string startupCmd, StartupType type) {
            Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] <<<<<<<<<<<<<<<<<<<< TryExecStartupCmd received <<<<<<<<<<<<<<<<<<<<", procId));
            return _clientListener != null && _clientListener.TryExecStartupCmd(startupCmd, type);
        }

        #endregion

        #region Call to service methods

        /// <summary>
        /// Each wrapper below follows one pattern: it calls the service with _curProcessId only
        /// while the channel is open, and otherwise logs the state and drops the call. Exceptions
        /// from the proxy, such as timeouts, are not caught.
        /// </summary>
        public void RegisterProcess() {
            using (new Footprint()) {
                if (IsChannelReady) {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] >>>>>>>>>>>>>>>>>>>> Call RegisterProcess(procId={1}) >>>>>>>>>>>>>>>>>>>>", _curProcessId, _curProcessId));
                    _agentServiceProxy.RegisterProcess(_curProcessId);
                } else {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] Not able to call RegisterProcess through communication channel. Channel state = {1}", _curProcessId, _clientChannel?.State));
                }
            }
        }

        public void SetTraceLevel(TraceLevel traceLevel) {
            using (new Footprint()) {
                if (IsChannelReady) {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] >>>>>>>>>>>>>>>>>>>> Call SetTraceLevel(traceLevel={1}) >>>>>>>>>>>>>>>>>>>>", _curProcessId, traceLevel));
                    _agentServiceProxy.SetTraceLevel(_curProcessId, traceLevel);
                } else {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] Not able to call SetTraceLevel through communication channel. Channel state = {1}", _curProcessId, _clientChannel?.State));
                }
            }
        }

        public void RegisterShellWnd(IntPtr wndHandle) {
            using (new Footprint()) {
                if (IsChannelReady) {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] >>>>>>>>>>>>>>>>>>>> Call RegisterShellWnd(procId={1}, wndHandle={2}) >>>>>>>>>>>>>>>>>>>>", _curProcessId, _curProcessId, wndHandle));
                    _agentServiceProxy.RegisterShellWnd(_curProcessId, wndHandle);
                } else {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] Not able to call RegisterShellWnd through communication channel. Channel state = {1}", _curProcessId, _clientChannel?.State));
                }
            }
        }

        public void UnregisterShellWnd(IntPtr wndHandle) {
            using (new Footprint()) {
                if (IsChannelReady) {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] >>>>>>>>>>>>>>>>>>>> Call UnregisterShellWnd(wndHandle={1}) >>>>>>>>>>>>>>>>>>>>", _curProcessId, wndHandle));
                    _agentServiceProxy.UnregisterShellWnd(_curProcessId, wndHandle);
                } else {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] Not able to call UnregisterShellWnd through communication channel. Channel state = {1}", _curProcessId, _clientChannel?.State));
                }
            }
        }

        /// <summary>
        /// The readiness check and the call sit inside the delegate handed to UI.Thread.BeginRun.
        /// They are evaluated when that delegate runs, not when this method is called, and the
        /// Footprint scope covers only the hand-off.
        /// </summary>
        public void ShellWndActivated(IntPtr wndHandle) {
            using (new Footprint()) {
                UI.Thread.BeginRun((e, ac) => {
                    if (IsChannelReady) {
                        Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] >>>>>>>>>>>>>>>>>>>> Call ShellWndActivated(wndHandle={1}) >>>>>>>>>>>>>>>>>>>>", _curProcessId, wndHandle));
                        _agentServiceProxy.ShellWndActivated(_curProcessId, wndHandle);
                    } else {
                        Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] Not able to call ShellWndActivated through communication channel. Channel state = {1}", _curProcessId, _clientChannel?.State));
                    }
                });
            }
        }

        public void UpdateConnection(ConnectionData connectionData) {
            using (new Footprint()) {
                if (IsChannelReady) {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] >>>>>>>>>>>>>>>>>>>> Call UpdateConnection(connectionData={1}; >>>>>>>>>>>>>>>>>>>>", _curProcessId, connectionData));
                    _agentServiceProxy.UpdateConnection(_curProcessId, connectionData);
                } else {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] Not able to call UpdateConnection through communication channel. Channel state = {1}", _curProcessId, _clientChannel?.State));
                }
            }
        }

        public void SyncDataNeeded(string serviceId, DataSource dataSource, bool toSender) {
            using (new Footprint()) {
                // The NwbcUrlHandler is running in parallel. From this process we should not call this service method
                // since this call should only work over an open session-private channel. The exclusive session-private
                // channel is used when the NwbcUrlHandler process sends the external startup command
                // through the TryExecStartupCmd method. If this call to SyncDataNeeded is concurrently processed, an
                // exception is thrown since only one service method call can be processed at a time.
                if (AgentUtil.CheckIfAUrlHandlerIsRunning()) {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] Not allowed to call " +
                                                     "SyncDataNeeded on this channel. NwbcUrlHandler is currently " +
                                                     "running on the same terminal server session and we expect a " +
                                                     "TryExecStartupCmd on the same channel in parallel.",
                                                     _curProcessId));
                    return;
                }

                if (IsChannelReady) {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] >>>>>>>>>>>>>>>>>>>> Call SyncDataNeeded(serviceId={1}, dataSource={2}, toSender={3}) >>>>>>>>>>>>>>>>>>>>", _curProcessId, serviceId, dataSource, toSender));
                    _agentServiceProxy.SyncDataNeeded(_curProcessId, serviceId, dataSource, toSender);
                } else {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] Not able to call SyncDataNeeded through communication channel. Channel state = {1}", _curProcessId, _clientChannel?.State));
                }
            }
        }

        /// <summary>
        /// This overload differs from the callback of the same name by lacking the procId
        /// parameter, and it sends a change to the service. propertyId is cast to config.CfgEnums
        /// only so the log shows a name; the raw int is what gets sent.
        /// </summary>
        public void ConfigPropertyChanged(int propertyId, string sNewValue) {
            using (new Footprint()) {
                if (IsChannelReady) {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] >>>>>>>>>>>>>>>>>>>> Call ConfigPropertyChanged(propertyId={1}, newValue={2}) >>>>>>>>>>>>>>>>>>>>", _curProcessId, (config.CfgEnums)propertyId, sNewValue));
                    _agentServiceProxy.ConfigPropertyChanged(_curProcessId, propertyId, sNewValue);
                } else {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] Not able to call ConfigPropertyChanged through communication channel. Channel state = {1}", _curProcessId, _clientChannel?.State));
                }
            }
        }

        public void ClearFilesOnExit(DataSource dataSource) {
            using (new Footprint()) {
                if (IsChannelReady) {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] >>>>>>>>>>>>>>>>>>>> Call ClearFilesOnExit(dataType={1}) >>>>>>>>>>>>>>>>>>>>", _curProcessId, dataSource));
                    _agentServiceProxy.ClearFilesOnExit(_curProcessId, dataSource);
                } else {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] Not able to call ClearFilesOnExit through communication channel. Channel state = {1}", _curProcessId, _clientChannel?.State));
                }
            }
        }

        public void UrlHandlerConnected() {
            using (new Footprint()) {
                if (IsChannelReady) {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] >>>>>>>>>>>>>>>>>>>> Call UrlHandlerConnected(procId={1}) >>>>>>>>>>>>>>>>>>>>", _curProcessId, _curProcessId));
                    _agentServiceProxy.UrlHandlerConnected(_curProcessId);
                } else {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] Not able to call UrlHandlerConnected through communication channel. Channel state = {1}", _curProcessId, _clientChannel?.State));
                }
            }
        }

        /// <summary>
        /// Returns true only when the channel is open and the service reports success. A channel
        /// that is not ready and a false answer both end in the same false return.
        /// </summary>
        public bool DispatchExtStartup(string startupCmd, StartupType type) {
            using (new Footprint()) {
                if (IsChannelReady) {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] >>>>>>>>>>>>>>>>>>>> Call DispatchExtStartup(startupCmd={1}, type={2}) >>>>>>>>>>>>>>>>>>>>", _curProcessId, startupCmd, type));

                    bool success = _agentServiceProxy.DispatchExtStartup(_curProcessId, startupCmd, type);

                    Log<Ambits.ProcessAgent>.Verbose(string.Format("[SERVICE] <<<<<<<<<<<<<<<<<<<< Return value of DispatchExtStartup to process with ID {0}: {1} <<<<<<<<<<<<<<<<<<<<", _curProcessId, success));

                    if (success) {
                        Log<Ambits.ProcessAgent>.Verbose(string.Format("[CLIENT][PID:{0}] The external startup command was successfully handled by any NWBC process.", _curProcessId));
                        return true;
                    }
                } else {
                    Log<Ambits.ProcessAgent>.Verbose(string.Format("\n[CLIENT][PID:{0}] Not able to call DispatchExtStartup through communication channel. Channel state = {1}", _curProcessId, _clientChannel?.State));
                }

                Log<Ambits.ProcessAgent>.Verbose(string.Format("[CLIENT][PID:{0}] The external startup command was not handled by any NWBC process.", _curProcessId));
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Only CommunicationState.Opened counts as ready; Created, Opening, Closing, Closed and
        /// Faulted all make the wrappers skip their call.
        /// </summary>
        private bool IsChannelReady {
            get {
                return _clientChannel != null && _clientChannel.State == CommunicationState.Opened;
            }
        }

        /// <summary>
        /// Clears the client so the next OpenChannel builds everything again. It is also called
        /// from the Closed and Faulted handlers, so it may run on a channel that is already closed
        /// or faulted.
        /// </summary>
        private void ResetClient() {
            try {
                // The proxy is only cleared together with the channel, so a proxy whose cast
                // failed survives this branch.
                if (_clientChannel != null) {
                    _clientChannel.Dispose();
                    _clientChannel = null;
                    _agentServiceProxy = null;
                }

                if (_channelFactory != null) {
                    // The factory is aborted rather than closed before being dropped.
                    _channelFactory.Abort();
                    _channelFactory = null;
                }
            }
            catch (Exception) {
                // If disposing or aborting throws, all three fields are still set to null, so a
                // later OpenChannel starts from scratch.
                _clientChannel = null;
                _agentServiceProxy = null;
                _channelFactory = null;
            }
        }
    }
}
