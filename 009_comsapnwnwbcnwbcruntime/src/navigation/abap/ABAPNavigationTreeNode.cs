/*
 * Wraps one NavigationNode together with child nodes and side panel nodes attached by callers.
 * Both collections are created on the first add.
 */
namespace com.sap.nw.nwbc.nwbcruntime.navigation.abap
{
  using com.sap.nw.nwbc.model.node;
  using com.sap.nw.nwbc.nwbcruntime.navigation.core;
  using com.sap.nw.nwbc.util;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;

  [ClassInterface(ClassInterfaceType.None)]
  public class ABAPNavigationTreeNode
  {
    public ABAPNavigationTreeNode(NavigationNode node)
    {
      Item = node;
    }

    public NavigationNode Item { get; set; }
    private HashSet<NavigationNode> _children;
    private IList<Node> _nodeSpecificSidePanels;

    public void AddChildrenNode(NavigationNode item)
    {
      if (_children == null)
        _children = new HashSet<NavigationNode>();

      _children.Add(item);
    }

    /// <summary>
    /// Returns null until AddChildrenNode has been called. The HashSet drops an item that is added
    /// twice.
    /// </summary>
    public HashSet<NavigationNode> GetChildren()
    {
      return _children;
    }

    public void AddNodeSpecificSidePanel(Node item)
    {
      if (_nodeSpecificSidePanels == null)
        _nodeSpecificSidePanels = new List<Node>();

      _nodeSpecificSidePanels.Add(item);
    }

    /// <summary>
    /// Returns null until AddNodeSpecificSidePanel has been called. Duplicates are kept.
    /// </summary>
    public IList<Node> NodeSpecificSidePanels()
    {
      return _nodeSpecificSidePanels;
    }

        public string GetItemId()
    {
      return Item != null ? Item.Id : null;
    }
  }

}
