using System;
using System.Collections.Generic;
using com.sap.nw.nwbc.model.landscape;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// A runtime makes connections from landscape services and keeps them: those of the landscape, loaded on first
    /// use, and temporary ones made for a start from outside.
    /// </summary>
    public abstract class Runtime
    {
        /// <summary>The connections made from the landscape.</summary>
        protected List<Connection> _connectionsFromConfig = new List<Connection>();

        private readonly List<Connection> _temporaryConnections = new List<Connection>();
        private bool _loaded;

        /// <summary>
        /// Creates a runtime without connections.
        /// </summary>
        protected Runtime()
        {
        }

        /// <summary>The name of the runtime.</summary>
        public string Name { get; set; }

        /// <summary>
        /// The connections of the landscape, loaded on first use, followed by the temporary connections.
        /// </summary>
        public IList<Connection> Connections
        {
            get
            {
                lock (_temporaryConnections)
                {
                    if (!_loaded)
                        ReloadConnections();
                    var all = new List<Connection>(_connectionsFromConfig);
                    all.AddRange(_temporaryConnections);
                    return all;
                }
            }
        }

        /// <summary>
        /// Loads the connections of the landscape again.
        /// </summary>
        public void ReloadConnections()
        {
            lock (_temporaryConnections)
            {
                _connectionsFromConfig = LoadConnections() ?? new List<Connection>();
                _loaded = true;
            }
        }

        /// <summary>
        /// Creates a connection for <paramref name="service"/>.
        /// </summary>
        protected abstract Connection CreateConnection(ILandscapeService service);

        /// <summary>
        /// True when this runtime can make a connection for <paramref name="lService"/>.
        /// </summary>
        protected abstract bool CanHandleService(ILandscapeService lService);

        /// <summary>
        /// Makes the connections of the landscape.
        /// </summary>
        protected abstract List<Connection> LoadConnections();

        /// <summary>
        /// Creates a landscape service for a backend that is not in the landscape.
        /// </summary>
        public abstract ILandscapeService CreateTempLandscapeService(Uri uri, string user, string language, string abapClient,
            nwbc.ConnectionType type, string systemId = null, bool addToLocalLandscape = false);

        /// <summary>
        /// The kind of the connection being made by <see cref="CreateTemporaryConnection"/>; null while none is.
        /// </summary>
        internal nwbc.ConnectionType? KindOfNewConnection { get; private set; }

        /// <summary>
        /// Creates and keeps a connection of the kind <paramref name="type"/> to the backend at
        /// <paramref name="uri"/> through a temporary landscape service (with <see cref="nwbc.ConnectionType.Unknown"/>
        /// the connection takes its kind from the URL); null when this runtime cannot handle that service.
        /// </summary>
        public Connection CreateTemporaryConnection(Uri uri, string user, string language, string abapClient, nwbc.ConnectionType type)
        {
            ILandscapeService service = CreateTempLandscapeService(uri, user, language, abapClient, type);
            if (!CanHandleService(service))
                return null;
            lock (_temporaryConnections)
            {
                KindOfNewConnection = type == nwbc.ConnectionType.Unknown ? (nwbc.ConnectionType?)null : type;
                Connection connection = CreateConnection(service);
                KindOfNewConnection = null;
                if (connection != null)
                    _temporaryConnections.Add(connection);
                return connection;
            }
        }
    }
}
