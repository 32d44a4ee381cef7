using System;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.nwbcruntime.core
{
    /// <summary>
    /// The channel on which the backend of a connection pushes messages to the client; it lives from the end of the
    /// logon until the connection shuts down. The backend's push protocol is not known here, so the channel only
    /// keeps its connection and traces its life; it receives nothing.
    /// </summary>
    internal sealed class PushChannel : IDisposable
    {
        /// <summary>
        /// Opens the channel of <paramref name="connection"/>.
        /// </summary>
        public PushChannel(NwbcConnection connection)
        {
            Connection = connection;
            Log.Verbose("Push channel opened for connection ", connection);
        }

        /// <summary>The connection; null once the channel is closed.</summary>
        public NwbcConnection Connection { get; private set; }

        /// <summary>
        /// Closes the channel.
        /// </summary>
        public void Dispose()
        {
            if (Connection != null)
                Log.Verbose("Push channel closed for connection ", Connection);
            Connection = null;
        }
    }
}
