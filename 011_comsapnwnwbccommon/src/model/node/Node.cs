using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.model.node
{
    /// <summary>
    /// An entry of a navigation tree of a connection. The base is a node without children, links
    /// or side panels; subclasses supply the tree data and the entry's content. It walks the tree
    /// through <see cref="Parent"/> and <see cref="GetChildren"/>.
    /// </summary>
    public abstract class Node
    {
        /// <summary>
        /// The icons of the node, read through <see cref="IconUris"/>.
        /// </summary>
        protected Icons _iconUris = new Icons();

        protected Node(Connection connection, string id)
        {
            Connection = connection;
            Id = id;
        }

        /// <summary>Unique id of the node within its tree.</summary>
        public string Id { get; }

        /// <summary>The connection whose tree holds the node.</summary>
        public Connection Connection { get; }

        /// <summary>Name of the remote system the node's application runs on, if any.</summary>
        public string RfcDestinationSystemName { get; set; }

        public virtual bool HasRfcDestination => RfcDestinationSystemName.IsSet();

        public virtual string DisplayName => Id;

        public virtual string Description => null;

        public virtual string Url => null;

        public virtual Node Parent => null;

        public virtual CanvasAppType CanvAppType => CanvasAppType.Unknown;

        public virtual LsapiNavMode NavigationMode => default(LsapiNavMode);

        public virtual Icons IconUris => _iconUris;

        public virtual string ServiceMapIconURL => null;

        public virtual bool IsHidden => false;

        public virtual bool IsDisabled => false;

        public virtual bool IsEmphasized => false;

        public virtual bool IsServiceMap => false;

        public virtual bool IsSingleTopLevel => false;

        public virtual bool IsRarelyUsed => false;

        /// <summary>True when <see cref="GetChildren"/> answers without loading.</summary>
        public virtual bool ChildrenLoaded => true;

        public virtual Task<IList<Node>> GetChildren()
        {
            return Task.FromResult<IList<Node>>(new List<Node>(0));
        }

        public virtual Task<IList<Link>> GetLinks()
        {
            return Task.FromResult<IList<Link>>(new List<Link>(0));
        }

        public virtual Task<IList<Node>> GetSidePanelApplications()
        {
            return Task.FromResult<IList<Node>>(new List<Node>(0));
        }

        public virtual async Task<bool> HasChildren()
        {
            IList<Node> children = await GetChildren();
            return children != null && children.Count > 0;
        }

        /// <summary>
        /// The node to open when this node is chosen; the node itself unless a subclass descends.
        /// </summary>
        public virtual Task<Node> GetNodeForNavigation()
        {
            return Task.FromResult(this);
        }

        /// <summary>
        /// Name, id, type and URL of the node, one per line; empty for the status bar and tooltip.
        /// </summary>
        public virtual Task<string> GetTechnicalInfo(TechnicalInfoMode renderingMode)
        {
            if (renderingMode == TechnicalInfoMode.StatusBar || renderingMode == TechnicalInfoMode.Tooltip)
                return Task.FromResult(string.Empty);

            StringBuilder builder = new StringBuilder();
            builder.Append("DisplayName = ").AppendLine(DisplayName ?? "[NULL]");
            builder.Append("ID = ").AppendLine(Id ?? "[NULL]");
            builder.Append("Type = ").AppendLine(CanvAppType.ToString());
            builder.Append("URL = ").AppendLine(Url ?? "[NULL]");
            return Task.FromResult(builder.ToString());
        }

        /// <summary>
        /// The children that are plain entries, plus those that have children of their own when
        /// subfolders are requested.
        /// </summary>
        public async Task<IList<Node>> FilterChildren(FilterFlags flags)
        {
            IList<Node> children = await GetChildren() ?? new List<Node>(0);
            if ((flags & FilterFlags.SubfoldersRequested) != 0)
                return children;

            List<Node> result = new List<Node>();
            foreach (Node child in children)
            {
                if (!await child.HasChildren())
                    result.Add(child);
            }
            return result;
        }

        /// <summary>
        /// True when the node opens this URL (compared without case) in a canvas of this type;
        /// Unknown matches any canvas type.
        /// </summary>
        public bool Matches(CanvasAppType canvasAppType, string url)
        {
            if (!url.IsSet() || !string.Equals(Url, url, StringComparison.OrdinalIgnoreCase))
                return false;
            return canvasAppType == CanvasAppType.Unknown || canvasAppType == CanvAppType;
        }

        /// <summary>
        /// The display names from the top-level entry down to this node, joined by "/".
        /// </summary>
        public string DisplayPath
        {
            get
            {
                List<string> names = new List<string>();
                for (Node node = this; node != null; node = node.Parent)
                    names.Insert(0, node.DisplayName);
                return string.Join("/", names);
            }
        }

        /// <summary>
        /// Depth of the node in its tree: 1 for a top-level entry, 2 for its children and so on.
        /// </summary>
        protected int GetLevel(Node node)
        {
            int level = 0;
            for (; node != null; node = node.Parent)
                level++;
            return level;
        }

        /// <summary>
        /// The first child of the node that is not hidden, or null.
        /// </summary>
        protected async Task<Node> FirstVisibleChild(Node node)
        {
            IList<Node> children = await node.GetChildren();
            return children?.FirstOrDefault(child => child != null && !child.IsHidden);
        }
    }
}
