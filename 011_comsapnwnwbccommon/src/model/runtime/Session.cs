using System.Collections.Generic;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.api.datacontext;
using com.sap.nw.nwbc.model.node;

namespace com.sap.nw.nwbc.model.runtime
{
    /// <summary>
    /// A page that shows a node, with the window.external object the page gets and its data context.
    /// </summary>
    public abstract class Session
    {
        protected IDataContextInternal _dataContextInternal;

        /// <summary>
        /// Creates the session that shows <paramref name="node"/>.
        /// </summary>
        protected Session(Node node)
        {
            Node = node;
            Id = new SessionId();
        }

        /// <summary>The id of the session.</summary>
        public SessionId Id { get; }

        /// <summary>The node shown.</summary>
        public Node Node { get; }

        /// <summary>The connection of the node.</summary>
        public Connection Connection => Node?.Connection;

        /// <summary>The sessions opened from this one (e.g. by window.open), which are its openers' chain.</summary>
        public IList<SessionId> RelatedSessions { get; } = new List<SessionId>();

        /// <summary>Makes script objects in the page; the host sets it when the page is loaded.</summary>
        public ScriptHandler ScriptHandler { get; set; }

        /// <summary>Runs script in the page; the host sets it when the page is loaded.</summary>
        public ScriptExecutor ScriptExecutor { get; set; }

        /// <summary>The data context of the page.</summary>
        public virtual IDataContextInternal DataContextInternal => _dataContextInternal;

        /// <summary>
        /// Hands the data context of the page to the session; null when the page goes.
        /// </summary>
        public abstract void SetDataContext(IDataContextInternal dataContextInternal, CallbackExecutor callbackExecutor);

        /// <summary>
        /// True when the page has unsaved work; a session that keeps none says false.
        /// </summary>
        public virtual Task<bool> IsDirty()
        {
            return Task.FromResult(false);
        }

        /// <summary>Returns the id and the node.</summary>
        public override string ToString()
        {
            return "Session " + Id + " (" + Node + ")";
        }
    }
}
