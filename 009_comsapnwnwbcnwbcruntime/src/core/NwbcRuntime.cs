using System;
using System.Collections.Generic;
using System.Linq;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.model;
using com.sap.nw.nwbc.model.landscape;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.model.oem;
using com.sap.nw.nwbc.remoting.implementation;
using System.Runtime.InteropServices;

namespace com.sap.nw.nwbc.nwbcruntime.core
{
    /// <summary>
    /// Complete runtime layer for connecting to a SAP ABAP NetWeaver Business Client and additional backends.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class NwbcRuntime : model.runtime.Runtime
    {
        /// <summary>
        /// Represents the runtimes' instance.
        /// Its a singleton in this model.
        /// </summary>
        static private NwbcRuntime _instance;

        #region constructor
        /// <summary>
        /// Get the acutal instance of this runtime.
        /// </summary>
        static public NwbcRuntime Instance
        {
            get
            {
                // It's a singleton!
                if (_instance == null)
                    _instance = new NwbcRuntime();

                return _instance;
            }
        }

        /// <summary>
        /// Initializes a new instance of NwbcRuntime class
        /// using the required parameters.
        /// </summary>
        private NwbcRuntime()
            : base()
        {
            this.Name = "NwbcRuntime";
        }
        #endregion

        /// <summary>
        /// Create a new connection instance using the given <paramref name="service"/>.
        /// </summary>
        /// <param name="service">The landscape service to use.</param>
        /// <returns>A new <b>Connection</b>instance based on <paramref name="service"/>.</returns>
        protected override Connection CreateConnection(ILandscapeService service)
        {
            return new NwbcConnection(this, service, ConnectionState.Offline);
        }

        /// <summary>
        /// Check, if <paramref name="lService"/> can be handles by this runtime instance.
        /// </summary>
        /// <param name="lService">The service/backsystem to check.</param>
        /// <returns><b>true</b> if <paramref name="lService"/> can be used by this runtime.</returns>
        protected override bool CanHandleService(ILandscapeService lService)
        {
            // A null service is rejected; only the Default and Abap service types are accepted.
            return lService == null ? false : ((NwbcConnectionTypeID.Default == lService.Type) || (NwbcConnectionTypeID.Abap == lService.Type));
        }


        static public bool MixRemoteFavoritesIntoNavigationTree
        {
            get;
            set;
        }

        static public bool UseSapMenuTreeInsteadOfRoleTree
        {
            get;
            set;
        }

        static public bool ShowTechnicalNames
        {
            get;
            set;
        }

        /// <summary>
        /// Loads all connections from the landscape.
        /// </summary>
        /// <returns>A list of ABAP connections.</returns>
        protected override List<Connection> LoadConnections()
        {
            using (new Footprint())
            {
                // Get current used active connection so we can update the
                // fields.
                Connection currentUsedActiveConnection =
                    RuntimeServices.Connections.GetLastUsedActiveConnection(this._connectionsFromConfig);
                // The GUID of the last used active connection is null when there is none or it has
                // no landscape service, and then no service GUID below can match it.
                string guidCurrentUsedActiveConnection =
                    ((currentUsedActiveConnection != null && currentUsedActiveConnection.LandscapeService != null) ?
                    currentUsedActiveConnection.LandscapeService.GUID : null);

                List<Connection> connections = new List<Connection>();

                List<LandscapeServiceNwbc> landscapeServices = Landscape.Instance.GetServices<LandscapeServiceNwbc>();

                foreach (LandscapeServiceNwbc lService in landscapeServices)
                {
                    // Services without a name are skipped and never become connections.
                    if (!lService.Name.IsSet())
                        continue;

                    // The last used active connection is reused as is instead of being recreated,
                    // so its state carries over a reload; every other service gets a fresh offline
                    // connection.
                    Connection property = lService.GUID.Equals(guidCurrentUsedActiveConnection) ? currentUsedActiveConnection : this.CreateConnection(lService);

                    if (property != null)
                        connections.Add(property);
                }

                Log<Ambits.Runtime>.Verbose("It was loaded: " + connections.Count().ToString() + " connections");

                return connections;
            }
        }

        /// <summary>
        /// Non-persistant landscape service during runtime, necessary during AS-CP mode
        /// because the nwbc runtime is created dynamically within a browser request.
        /// </summary>
        /// <param name="uri">The uri.</param>
        /// <param name="user">The user.</param>
        /// <param name="language">The languange.</param>
        /// <param name="abapClient">The client.</param>
        /// <param name="type">The service type id.</param>
        /// <returns>Returns new LandscapeServiceNwbc.</returns>
        public override ILandscapeService CreateTempLandscapeService(Uri uri, string user,
            string language, string abapClient, ConnectionType type,
            string systemId = null, bool addToLocalLandscape = false)
        {
            // The authority keeps a non-default port, so two ports on one host give different
            // system names.
            var systemName = uri.Authority;

            var serviceItem = new LandscapeServiceNwbc
            {
                ToBeSaved = true,
                Name = systemName,
                IsInvisible = true,
                IsTemporary = true,
                Url = uri.GetLeftPart(UriPartial.Path),
                User = user,
                Language = language,
                Client = abapClient,
                SystemID = systemId
            };

            // Other connection types leave Type at its default value, and CanHandleService then
            // decides from that value whether this runtime accepts the service.
            if (ConnectionType.SapApplication == type || ConnectionType.SapApplicationCp == type)
            {
                serviceItem.Type = NwbcConnectionTypeID.Abap;
            }

            if (addToLocalLandscape)
            {
                // The service is added to the local landscape and saved at once, which persists it
                // even though it is marked temporary.
                LandscapeLocal.Instance.AddService(serviceItem);
                LandscapeLocal.Instance.Save();
            }

            return serviceItem;
        }

        public Connection CreateTemporaryConnection(Uri uri, SapNwbcUrl sapNwbcUrl, ConnectionType type)
        {
            Connection connection = CreateTemporaryConnection(uri, sapNwbcUrl.User, sapNwbcUrl.Language, sapNwbcUrl.AbapClient, type);

            // Core services and CP application connections are marked online at once; other types
            // keep whatever state CreateTemporaryConnection gave them.
            if (ConnectionType.CoreServices == type ||
                ConnectionType.SapApplicationCp == type)
            {
                connection.SetStatus(ConnectionState.Online);
            }

            return connection;
        }

    }
}
