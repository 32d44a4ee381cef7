namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// Maps a connection kind onto the kind told to the backend.
    /// </summary>
    public static class ConnectionTypeExtensions
    {
        /// <summary>
        /// The backend kind of <paramref name="type"/>; kinds that are no backend give None.
        /// </summary>
        public static BackendConnectionType ToBackendConnectionType(this nwbc.ConnectionType type)
        {
            switch (type)
            {
                case nwbc.ConnectionType.Abap: return BackendConnectionType.Abap;
                case nwbc.ConnectionType.Fiori: return BackendConnectionType.Fiori;
                case nwbc.ConnectionType.Portal:
                case nwbc.ConnectionType.LAUNCHPAD_PORTAL: return BackendConnectionType.Portal;
                default: return BackendConnectionType.None;
            }
        }
    }
}
