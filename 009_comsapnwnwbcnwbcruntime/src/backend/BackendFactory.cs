using com.sap.nw.nwbc.model.runtime;
using System;

namespace com.sap.nw.nwbc.nwbcruntime.backend
{
    /// <summary>
    /// Factory to create the initial Backend type.
    /// Only supported Backend types are supported here.
    /// </summary>
    public class BackendFactory
    {
        /// <summary>
        /// Returns null for connection types without a case below, so callers must check the
        /// result.
        /// </summary>
        public static AbstractBackend CreateBackend(Connection connection)
        {
            switch (connection.Type)
            {
                case ConnectionType.ABAP_STANDALONE:
                case ConnectionType.LAUNCHPAD_STANDALONE:
                    return new AbapBackend(connection);

                case ConnectionType.PORTAL_STANDALONE:
                case ConnectionType.LAUNCHPAD_PORTAL:
                    return new PortalBackend(connection);
            }
            return null;
        }
    }
}
