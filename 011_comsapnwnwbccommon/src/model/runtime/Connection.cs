using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.landscape;
using com.sap.nw.nwbc.model.node;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// A connection of the runtime to one backend, made from a landscape service. It keeps the state, the logon
    /// values and the secondary connections that other backends opened from it. The kind of connection
    /// (<see cref="Type"/>) is the one the runtime makes it with, else it follows from the path of the service URL:
    /// <c>/irj/</c> a portal server, <c>/flp</c> a launchpad, any other a backend application server; without URL it
    /// is a connection without backend.
    /// </summary>
    public abstract class Connection
    {
        protected string _user;
        protected string _language;
        protected string _client;
        protected string _url;
        protected CanvasWindowId _windowId;

        private readonly List<Connection> _secondaryConnections = new List<Connection>();

        /// <summary>
        /// Creates a connection of <paramref name="runtime"/> to the backend of <paramref name="lService"/> in the
        /// state <paramref name="state"/>.
        /// </summary>
        protected Connection(Runtime runtime, ILandscapeService lService, ConnectionState state)
        {
            Runtime = runtime;
            LandscapeService = lService;
            Status = new ConnectionStatus { State = state };
            Type = runtime?.KindOfNewConnection ?? TypeOfUrl(lService?.Url);
        }

        /// <summary>Called when the logon has succeeded; the task loads system info and navigation tree.</summary>
        public Action<Connection, CanvasWindowId, Task<bool>> LogonFinished { get; set; }

        /// <summary>The runtime that made this connection.</summary>
        public Runtime Runtime { get; }

        /// <summary>The landscape service the connection was made from.</summary>
        public ILandscapeService LandscapeService { get; }

        /// <summary>The state of the connection.</summary>
        public ConnectionStatus Status { get; }

        /// <summary>The kind of connection.</summary>
        public nwbc.ConnectionType Type { get; set; }

        /// <summary>The URL of the backend; the landscape URL until the logon or the server tells another.</summary>
        public string Url
        {
            get { return _url ?? LandscapeService?.Url; }
            set { _url = value; }
        }

        /// <summary>The name of the connection: the name of its landscape service.</summary>
        public string Name => LandscapeService?.Name;

        /// <summary>True while the connection is online.</summary>
        public bool IsLoggedIn => Status.State == ConnectionState.Online;

        /// <summary>How the GUI scripting client logs on with secure network communication.</summary>
        public SncSsoLogonMode SncSsoMode { get; set; }

        /// <summary>The prefix of <see cref="SettingsScope"/>.</summary>
        public string ScopePrefix { get; set; }

        /// <summary>The scope of the settings kept for this connection.</summary>
        public string SettingsScope => ScopePrefix + "." + (LandscapeService?.GUID ?? Name);

        /// <summary>True when the landscape service comes from the global landscape.</summary>
        public bool CreatedByAdmin => LandscapeService != null && LandscapeService.CreatedByAdmin;

        /// <summary>True when the connection was made for a start from outside (a temporary landscape service).</summary>
        public bool IsExternalStartup => LandscapeService != null && LandscapeService.IsTemporary;

        /// <summary>The user who is logged on.</summary>
        public virtual string CurrentUser => User;

        /// <summary>The logon user.</summary>
        public virtual string User => _user ?? LandscapeService?.User;

        /// <summary>The logon language.</summary>
        public virtual string Language => _language ?? LandscapeService?.Language;

        /// <summary>The system id of the backend.</summary>
        public virtual string SystemId => LandscapeService?.SystemID;

        /// <summary>The client of the backend.</summary>
        public virtual string Client
        {
            get { return _client ?? LandscapeService?.Client; }
            set { _client = value; }
        }

        /// <summary>The backend behind the connection; null for a connection without backend.</summary>
        public virtual IBackend Backend => null;

        /// <summary>The URL patterns the embedded pages of this connection may load.</summary>
        public abstract IEnumerable<string> Whitelist { get; }

        /// <summary>
        /// Creates the session that shows <paramref name="node"/>. A connection that shows no pages throws.
        /// </summary>
        public virtual Session CreateSession(Node node)
        {
            throw new NotSupportedException("The connection " + Name + " shows no pages.");
        }

        /// <summary>
        /// Connects with the secure network communication mode <paramref name="sncssoMode"/>.
        /// </summary>
        public virtual Task Connect(SncSsoLogonMode sncssoMode, CanvasWindowId windowId)
        {
            SncSsoMode = sncssoMode;
            return Connect(windowId);
        }

        /// <summary>
        /// Marks the connection online; subclasses call it once the logon has succeeded.
        /// </summary>
        public virtual Task Connect(CanvasWindowId windowId)
        {
            _windowId = windowId;
            SetStatus(ConnectionState.Online);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Takes the connection offline.
        /// </summary>
        public virtual void Shutdown()
        {
            SetStatus(ConnectionState.Offline);
        }

        /// <summary>
        /// Takes an online connection offline, e.g. when loading after the logon failed.
        /// </summary>
        public void Deactivate()
        {
            if (IsLoggedIn)
                SetStatus(ConnectionState.Offline);
        }

        /// <summary>
        /// Drops the connection after a failure; <paramref name="details"/> tells why.
        /// </summary>
        public void Disconnect(string details)
        {
            Status.Details = details;
            SetStatus(ConnectionState.DISCONNECTED);
        }

        /// <summary>
        /// Sets the state.
        /// </summary>
        public void SetStatus(ConnectionState state)
        {
            Status.State = state;
        }

        /// <summary>
        /// Forgets the values learnt while connected.
        /// </summary>
        public virtual void ClearAll()
        {
            _client = null;
            _url = null;
        }

        /// <summary>
        /// Ends the session on the backend; a connection without backend session has nothing to end.
        /// </summary>
        public virtual Task TrySendLogoffRequest()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Keeps <paramref name="secondary"/> as a secondary connection of this one; it replaces a secondary
        /// connection to the same host and port.
        /// </summary>
        public void CheckSecondaryConnection(Connection secondary)
        {
            if (secondary == null || secondary == this)
                return;
            lock (_secondaryConnections)
            {
                _secondaryConnections.RemoveAll(c => c == secondary || SameServer(c.Url, secondary.Url));
                _secondaryConnections.Add(secondary);
            }
        }

        /// <summary>
        /// The secondary connection to the host and port of <paramref name="url"/>; null when there is none.
        /// </summary>
        public Connection FindSecondaryConnectionByUrl(string url)
        {
            lock (_secondaryConnections)
            {
                return _secondaryConnections.FirstOrDefault(c => SameServer(c.Url, url));
            }
        }

        /// <summary>
        /// Returns the name and the URL.
        /// </summary>
        public override string ToString()
        {
            return Name + " (" + Url + ")";
        }

        private static bool SameServer(string url1, string url2)
        {
            return Uri.TryCreate(url1, UriKind.Absolute, out Uri u1) && Uri.TryCreate(url2, UriKind.Absolute, out Uri u2)
                && string.Equals(u1.Host, u2.Host, StringComparison.OrdinalIgnoreCase) && u1.Port == u2.Port;
        }

        private static nwbc.ConnectionType TypeOfUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return nwbc.ConnectionType.NOBACKEND;
            string path = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ? uri.AbsolutePath.ToLowerInvariant() : url.ToLowerInvariant();
            if (path.Contains("/irj/"))
                return nwbc.ConnectionType.PORTAL_STANDALONE;
            if (path.Contains("/flp"))
                return nwbc.ConnectionType.LAUNCHPAD_STANDALONE;
            return nwbc.ConnectionType.ABAP_STANDALONE;
        }
    }
}
