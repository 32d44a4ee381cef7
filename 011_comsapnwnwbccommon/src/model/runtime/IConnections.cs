using System.Collections.Generic;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// The connections of the host: which one is active, which one is primary.
    /// </summary>
    public interface IConnections
    {
        /// <summary>The connection of the content now shown.</summary>
        Connection ActiveConnection { get; }

        /// <summary>The connection the client started with; secondary connections hang on it.</summary>
        Connection PrimaryConnection { get; }

        /// <summary>The connection of <paramref name="connections"/> that was active last; null when none.</summary>
        Connection GetLastUsedActiveConnection(IEnumerable<Connection> connections);

        /// <summary>True when the active connection is of the kind <paramref name="type"/>.</summary>
        bool IsActiveConnectionType(nwbc.ConnectionType type);

        /// <summary>The system info of <paramref name="connection"/> as text in the layout <paramref name="type"/>.</summary>
        string GetFormattedSystemInfo(SystemInfoString type, Connection connection);
    }
}
