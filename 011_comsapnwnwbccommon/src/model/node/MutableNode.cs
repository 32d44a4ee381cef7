using System.Collections.Generic;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.model.node
{
    /// <summary>
    /// A node whose name, URL, canvas type and navigation mode can be changed through
    /// <see cref="Change"/>. A copy of another node takes these values from it and shows the other
    /// node's place in the tree, children, links and icons.
    /// </summary>
    public class MutableNode : Node, IMutableNode2
    {
        private readonly Node _original;
        private string _displayName;
        private string _url;
        private CanvasAppType _canvAppType;
        private LsapiNavMode _navigationMode;

        /// <summary>
        /// Copy of the node.
        /// </summary>
        public MutableNode(Node node) : base(node.Connection, node.Id)
        {
            _original = node;
            _displayName = node.DisplayName;
            _url = node.Url;
            _canvAppType = node.CanvAppType;
            _navigationMode = node.NavigationMode;
            RfcDestinationSystemName = node.RfcDestinationSystemName;
        }

        /// <summary>
        /// Empty node with this id.
        /// </summary>
        public MutableNode(Connection connection, string id) : base(connection, id)
        {
        }

        /// <summary>
        /// Node opening the URL in a canvas of this type; its id is the URL, the icon name becomes
        /// its standard icon.
        /// </summary>
        public MutableNode(Connection connection, string displayName, string iconName, string url, CanvasAppType type)
            : base(connection, url)
        {
            _displayName = displayName;
            _url = url;
            _canvAppType = type;
            if (iconName != null)
                _iconUris.AddOrReplaceIconUri(new NodeIconUri(iconName, NodeIconType.STANDARD));
        }

        /// <summary>
        /// The changeable values of this node.
        /// </summary>
        public IMutableNode2 Change => this;

        public override string DisplayName => _displayName;

        public override string Url => _url;

        public override CanvasAppType CanvAppType => _canvAppType;

        public override LsapiNavMode NavigationMode => _navigationMode;

        string IMutableNode2.DisplayName { set { _displayName = value; } }

        string IMutableNode2.Url { set { _url = value; } }

        CanvasAppType IMutableNode2.CanvAppType { set { _canvAppType = value; } }

        LsapiNavMode IMutableNode2.NavigationMode { set { _navigationMode = value; } }

        public override string Description => _original != null ? _original.Description : base.Description;

        public override Node Parent => _original != null ? _original.Parent : base.Parent;

        public override Icons IconUris => _original != null ? _original.IconUris : base.IconUris;

        public override bool IsHidden => _original != null ? _original.IsHidden : base.IsHidden;

        public override bool IsDisabled => _original != null ? _original.IsDisabled : base.IsDisabled;

        public override bool IsServiceMap => _original != null ? _original.IsServiceMap : base.IsServiceMap;

        public override bool ChildrenLoaded => _original != null ? _original.ChildrenLoaded : base.ChildrenLoaded;

        public override Task<IList<Node>> GetChildren() => _original != null ? _original.GetChildren() : base.GetChildren();

        public override Task<IList<Link>> GetLinks() => _original != null ? _original.GetLinks() : base.GetLinks();
    }
}
