/*
 * Wraps an existing navigation node for menu use. Children, display name, URL and states come from
 * the original node, and its navigation mode is copied at construction. Parent and HomePage are
 * always null, so the menu stands alone without a tree position.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.core
{
    public class NavigationMenu : NavigationNode
    {
        private readonly NavigationNode _originalNode;

        public NavigationMenu(NavigationNode node) : base(node.Connection, node.Id)
        {
            _originalNode = node;
            SetNavigationMode(node.NavigationMode);
        }

        public override bool ChildrenLoaded => _originalNode.ChildrenLoaded;

        public override Task<IList<Node>> GetChildren() => _originalNode.GetChildren();

        public override CanvasAppType CanvAppType => _originalNode.CanvAppType;

        public override bool IsHidden => _originalNode.IsHidden;

        public override string DisplayName => _originalNode.DisplayName;

        public override string Url => _originalNode.Url;

        public override bool IsDisabled => _originalNode.IsDisabled;

        public override string Description => _originalNode.Description;

        public override NavigationNode HomePage => null;

        public override Node Parent => null;
    }
}
