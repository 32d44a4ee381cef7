using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.backend;
using com.sap.nw.nwbc.util;
using ConnectionType = com.sap.nw.nwbc.ConnectionType;

namespace NWBC
{
    /// <summary>
    /// The services the runtime asks <see cref="RuntimeServices"/> for, as this console start gives them: the
    /// connection it opened is the active and the primary one, dialogs and navigations are printed on the
    /// console, there are no canvases, recently used nodes or favorites, and nodes are looked up in the active
    /// connection's tree.
    /// </summary>
    class ConsoleServices : IConnections, IUiCallbacks, IRuntimeContent, INodeService
    {
        public Connection ActiveConnection { get; set; }

        public Connection PrimaryConnection { get; set; }

        public Connection GetLastUsedActiveConnection(IEnumerable<Connection> connections)
        {
            return connections.Contains(ActiveConnection) ? ActiveConnection : null;
        }

        public bool IsActiveConnectionType(ConnectionType type)
        {
            return ActiveConnection != null && ActiveConnection.Type == type;
        }

        public string GetFormattedSystemInfo(SystemInfoString type, Connection connection)
        {
            return (connection.Backend as AbstractBackend)?.GetFormattedSystemInfoString(type);
        }

        /// <summary>
        /// Prints the message; the console has only the OK button (1).
        /// </summary>
        public int ShowModalDialog(int messageType, string title, string message, int buttons)
        {
            Console.WriteLine(title + ": " + message);
            return 1;
        }

        public void TitleChanged(SessionId sessionId, string title)
        {
        }

        public void CloseCanvas(SessionId sessionId)
        {
        }

        public void ResumeSuspendedURL(Connection connection, SessionId sessionId, string url, bool toHistory, Postbody postbody)
        {
        }

        /// <summary>
        /// Prints the node and the URL the navigation opens.
        /// </summary>
        public void NavigateInUi(NavigationContext context)
        {
            Console.WriteLine("Open " + context.Node?.DisplayName + ": " + context.Node?.Url);
        }

        public bool SuspendedURLExists(SessionId sessionId)
        {
            return false;
        }

        public string GetStartUrl(SessionId sessionId)
        {
            return null;
        }

        public void ContentChanged()
        {
        }

        public void RefreshSapBrowserCanvas()
        {
        }

        public IRecent[] GetRecentsLru()
        {
            return new IRecent[0];
        }

        public IRecent[] GetRecentsMfu()
        {
            return new IRecent[0];
        }

        public Task<IFavorite[]> GetFavorites()
        {
            return Task.FromResult(new IFavorite[0]);
        }

        public Node FederatedVirtualRoot => ActiveConnection?.Backend?.Root;

        public Node IndexPageNode => null;

        public Node EasyAccessPageNode => null;

        public Task<Node> FindNodeById(string id)
        {
            return ActiveConnection?.Backend?.FindNode(id) ?? Task.FromResult<Node>(null);
        }

        public Task<KeyValuePair<bool, Node>> FindClientNode(string id)
        {
            return Task.FromResult(new KeyValuePair<bool, Node>(false, null));
        }
    }
}
