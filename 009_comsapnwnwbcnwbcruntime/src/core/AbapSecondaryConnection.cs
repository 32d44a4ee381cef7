/*
 * Opens a secondary ABAP connection in the Online state and loads the backend's system info in the
 * background, retrying a few times if the first ping fails. The constructor stops the backend from
 * loading a navigation tree, records the GUID of the connection that was active at creation, takes
 * the URL host for tracing, and starts the load last. Callers queue work through
 * ExecuteAfterSystemInfoIsLoaded. That work is chained behind an unstarted gate task, which is
 * started once system info arrives. Queued actions then run one after another in the order they
 * were queued.
 */
using com.sap.nw.nwbc.model.landscape;
using com.sap.nw.nwbc.model;
using com.sap.nw.nwbc.model.oem;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util;
using System;
using System.Threading.Tasks;
using com.sap.nw.nwbc.nwbcruntime.backend;

namespace com.sap.nw.nwbc.nwbcruntime.core
{
    public class AbapSecondaryConnection : NwbcConnection, ISecondaryConnection
    {
        private Task _lastScheduledTasksAfterSystemInfoIsLoaded;
        /// <summary>
        /// Created but never started here, so every continuation chained from it waits until
        /// PerformScheduledTasksAfterSystemInfoIsLoaded calls Start. It also serves as the lock
        /// object for queueing and starting.
        /// </summary>
        private Task _executeAfterSystemInfoIsLoaded = new Task(() => { });
        private AbapBackend _abapBackend = null;
        private string _connectionUriHost = string.Empty;

        public AbapSecondaryConnection(Runtime runtime, ILandscapeService lService, Task finishBeforeTryToGetSystemInfo = null ) : base(runtime, lService, ConnectionState.Online)
        {
            // The cast yields null when the base backend is not an AbapBackend, which is why later
            // uses go through null checks.
            _abapBackend = _backend as AbapBackend;
            if(_abapBackend != null) _abapBackend.IsAllowedToLoadNavigationTree = false;
            ApplyParentLandscapeService();

            Uri connect_uri_result;
            // The host only feeds trace text. It is empty when Url is not an absolute URI.
            _connectionUriHost = Uri.TryCreate(Url, UriKind.Absolute, out connect_uri_result) ? connect_uri_result.Host : string.Empty;

            // Called last so the parent GUID and host are already set when the background work
            // begins.
            LoadSystemInfo(finishBeforeTryToGetSystemInfo);
        }

        public CanvasAppType StartingAppType { get; set; }

        /// <summary>
        /// GUID of the service in landscape to help to connect
        /// this connection to a primary connection (e.g. worklist)
        ///  required e.g. for data collections based on worklists.
        /// </summary>
        public string ParentLandscapeServiceGuid { get; internal set; }


        /// <summary>
        /// Each call chains onto the current tail, so actions run strictly in call order. Plain
        /// ContinueWith runs whether or not the previous action threw, so one failing action does
        /// not stop later ones. Once the gate has run, a new continuation starts right away.
        /// </summary>
        public void ExecuteAfterSystemInfoIsLoaded(Action action)
        {
            // Shares the lock with PerformScheduledTasksAfterSystemInfoIsLoaded, so appending to
            // the chain and starting the gate cannot interleave.
            lock(_executeAfterSystemInfoIsLoaded)
            {
                if (_lastScheduledTasksAfterSystemInfoIsLoaded == null)
                    _lastScheduledTasksAfterSystemInfoIsLoaded = _executeAfterSystemInfoIsLoaded.ContinueWith(previuosTask =>
                    {
                        action();
                    });
                else
                    _lastScheduledTasksAfterSystemInfoIsLoaded = _lastScheduledTasksAfterSystemInfoIsLoaded.ContinueWith(previuosTask =>
                    {
                        action();
                    });
            }
        }

        private void LoadSystemInfo(Task finishBeforeTryToGetSystemInfo = null )
        {
            using (new Footprint("AbapSecondaryConnection load system info initially for host ", _connectionUriHost))
            {
                // a telegram with succesful ping but without system info will break the retry loop!
                Task.Run(async () =>
                {
                        _abapBackend?.InitializeRoot(); // to make sure that creation of iview root is finished before PingAndTryGetSystemInfoAsync

                    // An optional caller-supplied task is awaited here, so the ping waits until
                    // that work completes.
                    if (finishBeforeTryToGetSystemInfo != null)
                    {
                        Log.Verbose("AbapSecondaryConnection.LoadSystemInfo() wait until task finishBeforeTryToGetSystemInfo is started...");
                        await finishBeforeTryToGetSystemInfo;
                    }

                    Log.Verbose("AbapSecondaryConnection.LoadSystemInfo() call PingAndTryGetSystemInfoAsync()");
                    bool success = await _abapBackend?.PingAndTryGetSystemInfoAsync();

                    // On failure control passes to the retry loop. On success the gate is released
                    // at once.
                    if (!success)
                    {
                        Log.Verbose("AbapSecondaryConnection.LoadSystemInfo() failed, start loop to get system info");
                        RetryToGetSystemInfoAsync();
                    }
                    else
                    {
                        Log.Verbose("AbapSecondaryConnection.LoadSystemInfo() system info successfully loaded, perform scheduled tasks afterwards...");
                        PerformScheduledTasksAfterSystemInfoIsLoaded();
                    }

                });            
            }
        }

        /// <summary>
        /// loop making attemps to get system info
        /// </summary>
        private async Task RetryToGetSystemInfoAsync()
        {
            using (new Footprint())
            {
                // Waits 1 second before the first retry and 15 seconds before each later one. The
                // five retries therefore begin about 1, 16, 31, 46 and 61 seconds after the
                // initial failure, not counting ping time.
                int delay = 1;
                for (int attempt = 1; attempt <= 5; attempt++)
                {
                    Log.Verbose($"{nameof(AbapSecondaryConnection)}.{nameof(RetryToGetSystemInfoAsync)}() waiting {delay} seconds for the next attempt.");
                    await Task.Delay(TimeSpan.FromSeconds(delay));
                    // Leaving the Online state ends the loop without starting the gate, so queued
                    // actions stay pending.
                    if (Status.State != ConnectionState.Online)
                    {
                        Log.Verbose($"{nameof(AbapSecondaryConnection)}.{nameof(RetryToGetSystemInfoAsync)}() interrupted: connection state is {Status.State}.");
                        return;
                    }

                    Uri connect_uri_result;
                    // Recomputed on each attempt from the current Url, for the trace line below.
                    _connectionUriHost = Uri.TryCreate(Url, UriKind.Absolute, out connect_uri_result) ? connect_uri_result.Host : string.Empty;
                    Log.Verbose($"{nameof(AbapSecondaryConnection)}.{nameof(RetryToGetSystemInfoAsync)}() attempt #{attempt} to get system info for host {_connectionUriHost}");
                    if (await _abapBackend.PingAndTryGetSystemInfoAsync())
                    {
                        Log.Verbose($"{nameof(AbapSecondaryConnection)}.{nameof(RetryToGetSystemInfoAsync)}() system info successfully loaded after attempt #{attempt}, perform scheduled tasks afterwards...");
                        PerformScheduledTasksAfterSystemInfoIsLoaded();
                        return;
                    }

                    // next attempts are after 15 seconds
                    delay = 15;
                }

                // After five failed attempts the gate is never started, so any queued actions
                // never run.
                Log.Verbose($"{nameof(AbapSecondaryConnection)}.{nameof(RetryToGetSystemInfoAsync)}() finally give up to retreive system info after 5 attempts.");
            }
        }

        private void PerformScheduledTasksAfterSystemInfoIsLoaded()
        {
            lock (_executeAfterSystemInfoIsLoaded)
            {
                // Starting the gate runs its empty body, which triggers the first continuation.
                // Each later one follows in turn.
                _executeAfterSystemInfoIsLoaded.Start();
            }
        }

        private void ApplyParentLandscapeService()
        {
            try
            {
                // Read once, during construction, so the parent is whichever connection was active
                // at that moment.
                Connection activeConn = RuntimeServices.Connections.ActiveConnection;
                if (activeConn != null)
                {
                    ParentLandscapeServiceGuid = activeConn.LandscapeService.GUID;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, and ParentLandscapeServiceGuid keeps its
                // default value of null.
                Log.LogException(ex, "Not possible to apply parent for sub connection");
            }
        }
    }
}
