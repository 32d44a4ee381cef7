namespace com.sap.nw.nwbc
{
    /// <summary>
    /// The backend kind that a <see cref="remoting.implementation.SapNwbcUrl"/> names, and the kind of a connection of
    /// the runtime. It stands in this enclosing namespace so that it is found before
    /// <see cref="model.runtime.ConnectionType"/> where both namespaces are imported. The callers name each kind in
    /// several ways; the names of one kind share its value.
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>A backend application server.</summary>
        Abap,
        /// <summary>A launchpad on a backend application server.</summary>
        Fiori,
        /// <summary>A portal server.</summary>
        Portal,
        /// <summary>No known kind.</summary>
        Unknown,
        /// <summary>A launchpad on a portal server.</summary>
        LAUNCHPAD_PORTAL,
        /// <summary>A connection without backend.</summary>
        NOBACKEND,
        /// <summary>A web GUI connection without login.</summary>
        WEBGUI,
        /// <summary>A plain web service connection.</summary>
        WEBSERVICE,
        /// <summary>The core services of a hosting page.</summary>
        CoreServices,
        /// <summary>A runtime embedded in another program.</summary>
        RootEmbedded,
        /// <summary>A GUI scripting client connection.</summary>
        GUI,
        /// <summary>An OData service connection.</summary>
        OdataConnection,

        ABAP = Abap,
        ABAP_STANDALONE = Abap,
        NWBC = Abap,
        NW = Abap,
        ABAP_WEBSERVICE = Abap,
        APPLICATION_SERVER = Abap,
        SapApplication = Abap,
        RootContainer = Abap,

        LAUNCHPAD_STANDALONE = Fiori,
        FLP = Fiori,
        SapApplicationCp = Fiori,

        PortalSuite = Portal,
        PORTAL_STANDALONE = Portal,
        HTTPPORTAL = Portal,
    }
}
