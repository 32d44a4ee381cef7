/*
 * Represents one entry of the ABAP navigation tree. A loader fills its raw attributes through the
 * internal setters, and the public properties derive display name, canvas type, URL and icons from
 * them. Parent, children and node-specific side panels are not stored here. They are looked up on
 * demand in the backend's ABAPNavigationVirtualRoot by ObjectId, Id or _parentId, with a
 * ChildrenFilter predicate. Children, links and side panel applications are computed once and then
 * served from per-instance caches, so the setters must have run before the first such query. Link
 * and side panel lists are built recursively through parents or children, depending on whether
 * AppType is FL.
 */
namespace com.sap.nw.nwbc.nwbcruntime.navigation.core
{
  using com.sap.nw.nwbc.config;
  using com.sap.nw.nwbc.model.node;
  using com.sap.nw.nwbc.model.runtime;
  using com.sap.nw.nwbc.nwbcruntime.core;
  using com.sap.nw.nwbc.nwbcruntime.navigation.abap;
  using com.sap.nw.nwbc.nwbcruntime.util;
  using com.sap.nw.nwbc.sapgui_com.api;
  using com.sap.nw.nwbc.util;
  using com.sap.nw.nwbc.util.trace;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Text;
  using System.Threading.Tasks;

  public abstract class NavigationNode : Node
  {
    // <- NEVER use this in base class and never remove anything ! ->
    protected static class ChildrenFilterDelegate
    {
      /// <summary>
      /// additionally added from client: returns nodes that are menu entries and are not children from link collection
      /// </summary>
      public static bool noLinkCollectionAndHidden(NavigationNode node)
      {
        // True when the node is hidden, a link collection or a side panel. False only for a
        // visible node that is neither a link collection nor a side panel.
        return !(!node.IsHidden && !node.IsLinkCollection) || node.IsSidePanel;
      }

      /// <summary>
      /// additionally added from client: returns only nodes that are link collections and visible
      /// </summary>
      public static bool onlyLinkCollection(NavigationNode node)
      {
        // True for every node except a visible link collection. A home page gives true even when
        // it is a visible link collection.
        return !(node.IsLinkCollection && !node.IsHidden) || node.IsHomePage;
      }

      /// <summary>
      /// additionally added from client: returns only nodes that are side panel applications
      /// </summary>
      public static bool onlySidePanelApplication(NavigationNode node)
      {
        // The second operand can only hold when the first already does, so the result is true
        // exactly when the node is not a side panel.
        return !node.IsSidePanel || !node.IsSidePanel && !node.IsHidden && !node.IsHomePage;
      }

      /// <summary>
      /// additionally added from client: returns only nodes that are allowed to be children of a sidepanel folder
      /// </summary>
      public static bool onlySidepanelFolderChildren(NavigationNode node)
      {
        // True for hidden nodes and for link collections, whatever the side panel flag.
        return node.IsHidden || node.IsLinkCollection;
      }

      /// <summary>
      /// additionally added from client: returns nodes that are menu entries and are not children from link collection and are not side panel application
      /// </summary>
      public static bool noHiddenAndHomepageAndSidePanel(NavigationNode node)
      {
        // True when the node is hidden, a home page or a side panel.
        return !(!node.IsHidden && !node.IsHomePage) || node.IsSidePanel;
      }

      /// <summary>
      /// used for GetHomePage: returns only nodes that are HomePages
      /// </summary>
      public static bool onlyHomePage(NavigationNode node)
      {
        // True for every node that is not a home page.
        return !node.IsHomePage;
      }

      /// <summary>
      /// used for GetServiceMap: returns only nodes that are ServiceMaps
      /// </summary>
      public static bool onlyServiceMap(NavigationNode node)
      {
        // True for every node that is not a service map.
        return !node.IsServiceMap;
      }
    }

    /// <summary>
    /// Signature of the predicate handed to ABAPNavigationVirtualRoot.GetChildrenById. The helpers
    /// in ChildrenFilterDelegate are the values this class passes.
    /// </summary>
    public delegate bool ChildrenFilter(NavigationNode node);

    /// <summary>
    /// Set only by the typed constructor; the other constructor leaves it at the enum's default
    /// value. Passed to GetNodeById when the parent is resolved.
    /// </summary>
    private readonly NavigationNodeType _nodeType;
    private LsapiNavMode _navMode;
    /// <summary>
    /// Caches for GetChildren() and GetLinks. Nothing in this class clears them, so each is
    /// computed once per node instance.
    /// </summary>
    private IList<Node> _cachedChildren;
    private List<Link> _cachedLinks;

    protected NavigationNode(Connection connection, string id, NavigationNodeType type)
      : base(connection, id)
    {
      _nodeType = type;
    }

    protected NavigationNode(Connection connection, string id)
        : base(connection, id)
    {
    }

    /// <summary>
    /// Supplied by subclasses. When non-null, its Url replaces this node's own in Url, and for FL
    /// nodes its CanvAppType can stand in for this node's.
    /// </summary>
    public abstract NavigationNode HomePage { get; }

    public NavigationNodeType NodeType
    {
      get { return _nodeType; }
    }

    public override LsapiNavMode NavigationMode
    {
      get { return _navMode; }
    }

    public void SetNavigationMode(LsapiNavMode mode)
    {
      _navMode = mode;
    }

    public override bool HasRfcDestination
    {
      get { return RfcDestinationSystemName.IsSet(); }
    }

    /// <summary>
    /// Resolved on every access rather than stored. Returns null when there is no virtual root or
    /// no node with _parentId, and also when the lookup yields the root itself, so top-level nodes
    /// report no parent.
    /// </summary>
    public override Node Parent
    {
      get
      {
        Node pt = Connection.Backend?.Root;
        if (pt is ABAPNavigationVirtualRoot)
        {
          Node node = ((ABAPNavigationVirtualRoot)pt).GetNodeById(_parentId, NodeType);
          return node != null && node != pt ? node : null;
        }
        return null;
      }
    }

    /// <summary>
    /// Always reports loaded. Whether the server really sent the children is tracked in
    /// _childrenAreNotLoaded and is only logged in GetChildren().
    /// </summary>
    public override bool ChildrenLoaded { get { return true; } }

    /// <summary>
    /// Caches the result of the noLinkCollectionAndHidden lookup. A null result becomes an empty
    /// list, so callers always get a list.
    /// </summary>
    public override Task<IList<Node>> GetChildren()
    {
      if (_cachedChildren == null)
      {
        if(this._childrenAreNotLoaded)
          Log.Warn("NwbcRuntime ABAP: The children for Node {" + this + "} are not loaded from server. The Navigation Tree must be requested again.");        
        _cachedChildren = GetChildren(filter: ChildrenFilterDelegate.noLinkCollectionAndHidden);

        if (_cachedChildren == null) // fix for potential NPE in App.cs
          _cachedChildren = new List<Node>();
      }

      return Task.FromResult(_cachedChildren);
    }

    /// <summary>
    /// Returns null when the backend has no root or the root is not an ABAPNavigationVirtualRoot.
    /// Callers check for null before counting. Unlike the parameterless overload, the result is not
    /// cached.
    /// </summary>
    protected IList<Node> GetChildren(ChildrenFilter filter)
    {
      Node pt = Connection.Backend?.Root;
      IList<Node> children = pt is ABAPNavigationVirtualRoot ? ((ABAPNavigationVirtualRoot)pt).GetChildrenById(ObjectId, Id, filter) : null;
      return children;
    }

    public override async Task<IList<Link>> GetLinks()
    {
      return GetLinks(null);
    }

    /// <summary>
    /// A non-FL node has no links of its own and reuses its parent's list. An FL node turns its
    /// filtered children into Link objects, and each link is filled recursively with that child's
    /// links.
    /// </summary>
    private IList<Link> GetLinks(Link parent)
    {
      if (_cachedLinks != null)
        return _cachedLinks;

      // The cache first holds an empty list. When the parent exists and is not a link collection,
      // it is replaced by the parent's list instance (not a copy). This climbs through non-FL
      // parents until an FL node or a link collection is reached.
      if (AppType != AppType.FL)
      {
        _cachedLinks = new List<Link>();
        var parentTree = (NavigationNode)Parent;
        if (parentTree != null && !parentTree.IsLinkCollection)
          _cachedLinks = (List<Link>)parentTree.GetLinks(null);
        return _cachedLinks;
      }

      // The top-level call (parent null) selects children with onlyLinkCollection. Nested calls
      // from the loop below use noHiddenAndHomepageAndSidePanel.
      var tempChildren = parent == null ? GetChildren(filter: ChildrenFilterDelegate.onlyLinkCollection) : GetChildren(filter: ChildrenFilterDelegate.noHiddenAndHomepageAndSidePanel);
      if (tempChildren == null || tempChildren.Count == 0)
      {
        _cachedLinks = new List<Link>();
        return _cachedLinks;
      }

      var list = new List<Link>();
      foreach (NavigationNode child in tempChildren)
      {
        var link = new Link(child.Id, child.DisplayName, child.Url, child.CanvAppType, child, parent);
        // The new link is passed down as parent. Each child caches its first result, so a later
        // call on the same child returns that list whatever parent is passed.
        link.Children = child.GetLinks(link);
        list.Add(link);
      }
      _cachedLinks = list;
      return _cachedLinks;
    }

        /// <summary>
        /// Query the children of the tree element for a service map
        /// Only one service map is supported, this method will return the first one
        /// </summary>
        /// <returns>
        /// The service map of the node or null
        /// </returns>
        public Node GetServiceMap()
    {
      // Takes the first entry of the filtered children; any further service maps are ignored.
      IList<Node> serviceMapNodes= GetChildren(filter: ChildrenFilterDelegate.onlyServiceMap);
      
      if (serviceMapNodes != null && serviceMapNodes.Count > 0)
        return serviceMapNodes.First();
      return null;
    }


    private List<string> _listOfSidePanelIds;

    /// <summary>
    /// A null or empty list is ignored and leaves any earlier ids in place.
    /// </summary>
    internal void SetSidePanelApplicationIDs(List<string> listOfUniqueNodeIds)
    {
      if (listOfUniqueNodeIds != null && listOfUniqueNodeIds.Count>0) _listOfSidePanelIds = listOfUniqueNodeIds;
    }

    private List<Node> _cachedSidePanels;


    /// <summary>
    /// Collects from three sources in order: explicitly assigned unique ids, node-specific side
    /// panels registered in the virtual root, then either the parent's list (non-FL) or this node's
    /// own children (FL). The cache is assigned before the first await, and all entries are added
    /// into that same instance.
    /// </summary>
    public override async Task<IList<Node>> GetSidePanelApplications()
    {
      if (_cachedSidePanels != null)
        return _cachedSidePanels;
      _cachedSidePanels = new List<Node>();

      //ADD THEM FROM THE _listOfSidePanelIds 
      if (_listOfSidePanelIds != null)
      {
        foreach (var uniqueId in _listOfSidePanelIds)
        {
          var node = Connection.Backend.FindNodeByUniqueId(uniqueId);
          if (node is NavigationNode nodeN)
          {
            // An FL folder contributes its qualifying descendants rather than itself. Any other
            // node is added only if it has a URL and no RefId.
            if (nodeN.AppType == AppType.FL) //FLP folder process recursively side panel children (ONLY subfolders and applications with a URL)
            {
              CollectSidePanelAppsRecursive(nodeN, _cachedSidePanels);
            }
            else if (nodeN.Url.IsSet() && !nodeN.RefId.IsSet()) //application node; REF only if URL not set (--> follow link, it is a folder node)
              _cachedSidePanels.Add(nodeN);
          }
        }
      }
      // Node-specific side panels that are not FL are added directly, without the URL and RefId
      // check.
      Node root = Connection.Backend?.Root;
      if (root != null && (root is ABAPNavigationVirtualRoot)) {
        var data = ((ABAPNavigationVirtualRoot)root).GetNodeSpecificSidePanels(ObjectId, Id);
        if (data != null)
          foreach (NavigationNode node in data)
          {
            if (node.AppType == AppType.FL)
              CollectSidePanelAppsRecursive(node, _cachedSidePanels);
            else
              _cachedSidePanels.Add(node);
          }
      }
      // PARENT
      if (AppType != AppType.FL)
      {
        // A non-FL node inherits its parent's side panels. The parent does the same, so entries
        // accumulate up the chain of non-FL ancestors.
        if (Parent != null)
        {
          var parentSidePanels = await Parent.GetSidePanelApplications(); //could be a FLP folder or any other node, side panel is defined on the parent (do not search for folder flag), just collect the side panels
          if (parentSidePanels != null && parentSidePanels.Count > 0)
          {
            foreach (NavigationNode node in parentSidePanels)
            {
              // Entries already in the list are skipped. The recursion still checks URL and RefId,
              // so a parent entry without a URL is not copied.
              if (!_cachedSidePanels.Contains(node)) //same application cannot appear multiple times in the list
                CollectSidePanelAppsRecursive(node, _cachedSidePanels);
            }
          }
        }
      }
      else
      {
        // An FL node instead scans its own children selected by onlySidePanelApplication. Children
        // that carry a RefId are skipped before recursion.
        var children = GetChildren(filter: ChildrenFilterDelegate.onlySidePanelApplication);
        if (children != null && children.Count > 0)
        {          
          foreach (NavigationNode node in children)
          {
            // reference applications are not considered
            if (string.IsNullOrEmpty(node.RefId))
              CollectSidePanelAppsRecursive(node, _cachedSidePanels);
          }
        }
      }

      return _cachedSidePanels;
    }

    /// <summary>
    /// Adds currentNode when it is a non-FL node with a URL and no RefId. It then always descends
    /// into children selected by onlySidepanelFolderChildren. No visited set is kept, so the walk
    /// ends only because the tree has no cycles.
    /// </summary>
    private static void CollectSidePanelAppsRecursive(NavigationNode currentNode, ICollection<Node> sidePanels)
    {
      if (currentNode.AppType != AppType.FL && currentNode.Url.IsSet() && !currentNode.RefId.IsSet())
      {
        sidePanels.Add(currentNode);
      }

      var children = currentNode.GetChildren(filter: ChildrenFilterDelegate.onlySidepanelFolderChildren);
      if (children != null && children.Count > 0)
      {
        foreach (NavigationNode child in children)
        {
          CollectSidePanelAppsRecursive(child, sidePanels);
        }
      }
    }

    
    public override CanvasAppType CanvAppType
    {
        get
        { 
            string url = Url;
            // An unset Url returns Unknown before AppType is consulted. Url may already be the
            // service-map view-model address.
            if (!url.IsSet()) return CanvasAppType.Unknown;
            switch (AppType)
            {
                case AppType.TR: return CanvasAppType.GUI;
                case AppType.BSP: return CanvasAppType.BSP;
                case AppType.FL:
                    {
                        // homepageUrl is true when this node has no raw URL and either has no home
                        // page or the home page's Url is null. Such FL nodes and service maps are
                        // shown natively. Example: a service map with Id 42 has a Url ending in
                        // ServiceMapViewModel#42, so it yields NativeServiceMap.
                        bool homepageUrl = _url == null && (this.HomePage == null || this.HomePage.Url == null);
                        if (IsServiceMap || homepageUrl)
                        {
                            if (url.Contains("com.sap.nw.nwbc.core.implementation.TabbedBrowsing.ViewModels.ServiceMapViewModel"))
                                return CanvasAppType.NativeServiceMap;
                            else
                                return CanvasAppType.Native;
                        }

                        // Any other FL folder takes its home page's canvas type, or Unknown when
                        // it has no home page.
                        return HomePage != null ? HomePage.CanvAppType : CanvasAppType.Unknown;
                    }
                case AppType.ES: return CanvasAppType.GUINAV;
                case AppType.URL: return CanvasAppType.WEBCLIENT;
                case AppType.WDA: return CanvasAppType.WDA;
                case AppType.WUI: return CanvasAppType.WUI;
                case AppType.LPD_REF: return CanvasAppType.Unknown;
                case AppType.FLP_APP: return CanvasAppType.FLP;
                default: return CanvasAppType.Unknown;
            }
        }
    }

    public override async Task<string> GetTechnicalInfo(TechnicalInfoMode renderingMode)
    {
      StringBuilder builder = new StringBuilder();

      // StatusBar and Tooltip produce an empty string. Every other mode lists the core attributes
      // and home page details. Multiline also adds one line for each flag that is set.
      switch (renderingMode)
      {
        case TechnicalInfoMode.StatusBar:
        case TechnicalInfoMode.Tooltip:
          break;

        default:
          builder.Append("DisplayName = ").AppendLine(DisplayName ?? "[NULL]");
          builder.Append("ROLE = ").AppendLine(RoleName ?? "[NULL]");
          builder.Append("ID = ").AppendLine(Id ?? "[NULL]");
          builder.Append("ParentID = ").AppendLine(ParentId ?? "[NULL]");
          builder.Append("Type = ").AppendLine(CanvAppType.ToString());
          builder.Append("ReportType = ").AppendLine(AppType.ToString());
          builder.Append("URL = ").AppendLine(Url ?? "[NULL]");
          builder.Append("Description = ").AppendLine(Description ?? "[NULL]");
          // Counts the cached list from GetChildren(), which is filtered, not all children the
          // server sent.
          var children = await GetChildren();
          builder.Append("ChildrenCount = ").AppendLine(children == null ? "[NULL]" : "[" + children.Count + "]");

          if (HomePage != null)
          {
            builder.AppendLine("HomePage = true");
            builder.Append("__HomePageId = ").AppendLine(HomePage.Id ?? "[NULL]");
            builder.Append("__HomePageURL = ").AppendLine(HomePage.Url ?? "[NULL]");
            builder.Append("__HomePageType = ").AppendLine(HomePage.CanvAppType.ToString());
          }
          else
            builder.Append("HomePage = false");
          break;
      }

      switch (renderingMode)
      {
        case TechnicalInfoMode.Multiline:
          if (IsHidden) builder.AppendLine("Hidden = TRUE");
          if (IsDisabled) builder.AppendLine("Disabled = TRUE");
          if (IsEmphasized) builder.AppendLine("Emphasized = TRUE");
          if (IsHomePage) builder.AppendLine("Home Page = TRUE");
          if (IsSingleTopLevel) builder.AppendLine("Single Top Level = TRUE");
          if (IsServiceMap) builder.AppendLine("Service Map = TRUE");
          if (IsLinkCollection) builder.AppendLine("Link Collection = TRUE");
          break;

        case TechnicalInfoMode.StatusBar:
        case TechnicalInfoMode.Tooltip:
          break;
      }

      return builder.ToString();
    }

    private const string Transaction = "~transaction=";

    private string _description;
    private string _dispayName;

    internal void SetDescription(string name)
    {
      _description = name;
    }

    public override string Description
    {
      get { return _description; }
    }

    internal void SetDisplayName(string name)
    {
      _dispayName = name;
    }

    private string _cachedDisplayNameWithoutTCode = null;
    private string _cachedDisplayNameWithTCode = null;

    public override string DisplayName
    {
      get
      {
        // Only TR nodes vary. The runtime ShowTechnicalNames setting is compared with the backend
        // parameter, which counts as false when Connection is not an NwbcConnection. When both
        // agree, the stored name is returned unchanged.
        if (AppType == AppType.TR)
        {
          var nwbcCon = Connection is NwbcConnection;
          var showSapTechnicalNames = nwbcCon && Connection.Backend.GetSysParamValueT<bool>(SystemInfoParamT.BoolPBCS_NAV_USE_SAP_TECHNICAL_NAME);
          var runtimeShowTechnicalNames = NwbcRuntime.ShowTechnicalNames;

          if (runtimeShowTechnicalNames && showSapTechnicalNames || !runtimeShowTechnicalNames && !showSapTechnicalNames)
          {
            return _dispayName;
          }

          // Runtime on, backend off: the transaction parsed from _url is appended in parentheses.
          // For example, "Create Order" with transaction VA01 becomes "Create Order (VA01)". The
          // result is cached.
          if (runtimeShowTechnicalNames)//old iview showSapTechnicalName is false, but UseTechnicalNames is true -> show SAP technical name always
          {
            if (_cachedDisplayNameWithTCode == null)
            {
              SapguiUrl vd = new SapguiUrl(_url);
              _cachedDisplayNameWithTCode = _dispayName + " (" + vd.Transaction + ")";
            }
            return _cachedDisplayNameWithTCode;
          }

          // do not use technical names
          if (_cachedDisplayNameWithoutTCode == null)
          {
            // Runtime off, backend on: everything from the last " (" is cut, so "Create Order
            // (VA01)" becomes "Create Order". A name without " (" is kept whole. The result is
            // cached after the first call.
            var pos = _dispayName.LastIndexOf(" (");
            _cachedDisplayNameWithoutTCode = pos < 0 ? _dispayName : _dispayName.Substring(0, pos);
          }
          return _cachedDisplayNameWithoutTCode;
        }

        return _dispayName;
      }
    }

    /// <summary>
    /// Maps the server's report type code to AppType, with "OT" mapped to EP. Any other value, null
    /// included, logs a warning and yields UNKNOWN.
    /// </summary>
    public static AppType ParseReportType(string name)
    {
      switch (name)
      {
        case "FL": return AppType.FL;
        case "TR": return AppType.TR;
        case "BSP": return AppType.BSP;
        case "WDA": return AppType.WDA;
        case "URL": return AppType.URL;
        case "WUI": return AppType.WUI;
        case "ES": return AppType.ES;
        case "OT": return AppType.EP;
        case "LPD_REF": return AppType.LPD_REF;
        case "FLP_APP": return AppType.FLP_APP;
        default: Log.Warn("Unknown REPORT Type: [" + name +"]"); return AppType.UNKNOWN;
      }
    }

    internal void SetAppType(string reportType)
    {
      AppType = ParseReportType(reportType);
    }

    public AppType AppType { get; set; }

    /// <summary>
    /// Raw URL as set by the loader. The Url property resolves it, while CanvAppType, DisplayName
    /// and the icon lookup read it directly.
    /// </summary>
    private string _url;

    internal void SetUrl(string name)
    {
      if (name.ToLowerInvariant().Contains("mailto"))
      {
      }

      _url = name;
    }

    /// <summary>
    /// Resolved on every read: a home page's Url replaces the node's own, relative addresses get a
    /// backend prefix, the nwbc context marker is rewritten, and service maps get a view-model
    /// address. Connection must be an NwbcConnection, since the explicit cast throws otherwise.
    /// </summary>
    public override string Url
    {
      get
      {
        Log.RecordCallStatistic();

        // Add/Use Homepage URL
        string url = HomePage == null ? _url : HomePage.Url;

        var connection = (NwbcConnection)Connection;

        // Only url which is not already a fully specified address
        if (url != null)
        {
          var posColon = url.IndexOf(":");
          var posQ = url.IndexOf("?");
          if (posColon <= 0 || posQ >= 0 && posColon > posQ /* if Colon is after the '?' its just a expression in the query */ )
          {
            if (url.StartsWith("/"))
              url = connection.Backend.GetSysParamValue(SystemInfoParamT.WEBGUI_URL) + url;
            else
              url = connection.Backend.GetSysParamValue(SystemInfoParamT.PORTAL_URL_LOCAL) + url;
          }
        }

        url = AdjustSapNwbcContextIfShiftClicked(url, 'A');

        // if url is not set, we create the url from the serviceMap  
        var hasNativeServiceMap = CfgSingleProperty.Get<bool>(CfgEnums.HasNativeServiceMap);
        // && binds tighter than ||. With HasNativeServiceMap configured, an empty URL falls back
        // to the service-map address. A service map node always uses that address and discards the
        // URL computed above.
        if (hasNativeServiceMap && !url.IsSet() || IsServiceMap)
        {
          url = GetServiceMapUrl(connection);
        }

        return url;
      }
    }

    private string GetServiceMapUrl(NwbcConnection connection)
    {
      // The view-model name plus '#' and the node Id. CanvAppType detects it by substring.
      var url = "com.sap.nw.nwbc.core.implementation.TabbedBrowsing.ViewModels.ServiceMapViewModel#" + Id;

      return url;
    }

    /// <summary>
    /// Modifies the url
    /// sap-nwbc-context= --> ...A  for all windows but the first one (which is the newly opened window)
    /// sap-nwbc-context=...    = A  for the first window (which is the window where loading is happening)
    /// </summary>    
    private static string AdjustSapNwbcContextIfShiftClicked(string url, Char windowIdentifier)
    {
      if (url == null)
        return null;

      // Replaces the fourth character of the sap-nwbc-context value with windowIdentifier.
      // Example: in "x?sap-nwbc-context=ABCDEF" the marker starts at 2, so posCopy = 2 + 17 + 3 =
      // 22 ('D'), giving "...=ABCAEF". A marker at index 0 or a value of three characters or fewer
      // leaves the url unchanged.
      int posNwbB = url.IndexOf("sap-nwbc-context=");
      if (posNwbB > 0)
      {
        int posCopy = posNwbB + "sap-nwbc-context=".Length + 3;
        if (url.Length > posCopy)
        {
          url = url.Substring(0, posCopy) + windowIdentifier + url.Substring(posCopy + 1);
        }
      }

      return url;
    }

    private string _roleName;

    internal void SetAgrName(string name)
    {
      _roleName = name;
    }

    public string RoleName
    {
      get { return _roleName; }
    }

    /// <summary>
    /// Together with Id, this is the key used to look up children and node-specific side panels in
    /// the virtual root.
    /// </summary>
    private string _objectId;

    internal void SetObjectId(string name)
    {
      _objectId = name;
    }

    public string ObjectId
    {
      get { return _objectId; }
    }

    /// <summary>
    /// The Parent property resolves this id to a node through GetNodeById.
    /// </summary>
    private string _parentId;

    internal void SetParentId(string name)
    {
      _parentId = name;
    }

    public string ParentId
    {
      get { return _parentId; }
    }

    private string _originId;

    internal void SetOriginId(string name)
    {
      _originId = name;
    }

    public string OriginId
    {
      get { return _originId; }
    }

    private string _menuLevel;

    internal void SetMenuLevel(string name)
    {
      _menuLevel = name;
    }

    public string MenuLevel
    {
      get { return _menuLevel; }
    }

    private string _sortOrder;

    internal void SetSortOrder(string name)
    {
      _sortOrder = name;
    }

    public string SortOrder
    {
      get { return _sortOrder; }
    }

    private string _targetSystem;

    internal void SetTargetSystem(string name)
    {
      _targetSystem = name;
    }

    public string TargetSystem
    {
      get { return _targetSystem; }
    }

    /// <summary>
    /// A node whose RefId is set is never collected as a side panel application.
    /// </summary>
    private string _refId;

    internal void SetRefId(string name)
    {
      _refId = name;
    }

    public string RefId
    {
      get { return _refId; }
    }

    /// <summary>
    /// Registers at most one server-defined icon; an existing entry wins. A URL with a local icon
    /// mapping is used as rewritten by TryToGetCorrespondingIconKeyLocally. Otherwise only
    /// root-relative URLs are accepted, prefixed with WEBGUI_URL, and anything else is logged and
    /// dropped.
    /// </summary>
    internal void SetServerDefinedIconURL(string url)
    {
      // Reading IconUris can also add the customizing icon, as a side effect of its getter.
      if (IconUris.ContainsKey(NodeIconType.ServerDefinedIconUrl)) 
        return;

      string originalUrl = url;
      string finalProposedUrl = null;
      if (url != null && NwbcRuntimeUtil.TryToGetCorrespondingIconKeyLocally(ref url)) //local icons are root relative (local backend) - no need to add any protocol + host + port + ...
      {
        finalProposedUrl = url;
      }
      else if (originalUrl != null && originalUrl.StartsWith("/"))
      {
        var webGUIURLprefix = Connection.Backend.GetSysParamValue(SystemInfoParamT.WEBGUI_URL);
        if (webGUIURLprefix.IsSet())
          finalProposedUrl = webGUIURLprefix + originalUrl;
      }

      if (finalProposedUrl.IsSet())
        IconUris.Add(NodeIconType.ServerDefinedIconUrl, new NodeIconUri(finalProposedUrl, NodeIconType.ServerDefinedIconUrl));
      else
        Log.Warn("Server defined Icon Url: " + originalUrl + " isn't valid and can't be used");
    }

    public override Icons IconUris
    {
      get
      {
        //Check for "Flavor images":
        string url;
        // On each read, the settings are checked for an icon path for _url. That path is added
        // under NwbcCustomizingUrl only when it is not yet present, so repeated reads do not
        // duplicate it.
        if (NwbcRuntimeUtil.TryToGetIconPathFromSettings(out url, _url) && !_iconUris.ContainsIconUrisThisUrl(NodeIconType.NwbcCustomizingUrl, url))
          _iconUris.Add(NodeIconType.NwbcCustomizingUrl, new NodeIconUri(url, NodeIconType.NwbcCustomizingUrl)); //added to ICONURI so it can be considered first!

        return _iconUris;
      }
}

    /// <summary>
    /// Server provided icon are added to iconUris collection - they can be overwritten by SAPNWBC settings or local icons with same node.id key
    /// </summary>    
    private string _serviceMapIconURL;
    internal void SetServiceMapIconURL(string name)
    {
      _serviceMapIconURL = name;
      SetServerDefinedIconURL(name); //add the icon to iconUri so it can be overwritten with local or SAPNWBC settings
    }
    public override string ServiceMapIconURL { get { return _serviceMapIconURL; } }

    private Boolean _hidden;

    internal void SetHidden(bool value)
    {
      _hidden = value;
    }

    public override bool IsHidden
    {
      get { return _hidden; }
    }

    private Boolean _disabled;

    internal void SetDisabled(bool value)
    {
      _disabled = value;
    }

    public override bool IsDisabled
    {
      get { return _disabled; }
    }

    private Boolean _emphasized;

    internal void SetEmphasized(bool value)
    {
      _emphasized = value;
    }

    public override bool IsEmphasized
    {
      get { return _emphasized; }
    }

    private Boolean _homePage;

    /// <summary>
    /// Virtual, so subclasses can report something other than the stored flag.
    /// </summary>
    internal virtual bool IsHomePage
    {
      get { return _homePage; }
    }

    internal void SetHomePage(bool value)
    {
      _homePage = value;
    }

    internal bool _serviceMap;

    internal void SetServiceMap(bool value)
    {
      _serviceMap = value;
    }

    public override bool IsServiceMap
    {
      get { return _serviceMap; }
    }

    private Boolean _singleTopLevel;

    internal void SetSingleTopLevel(bool value)
    {
      _singleTopLevel = value;
    }

    public override bool IsSingleTopLevel
    {
      get { return _singleTopLevel; }
    }

    private Boolean _hasChildren;

    internal void SetHasChildren(bool value)
    {
      _hasChildren = value;
    }

    /// <summary>
    /// A true flag answers at once. False defers to the base implementation instead of meaning
    /// there are no children.
    /// </summary>
    public override Task<bool> HasChildren()
    {
      return _hasChildren ? Task.FromResult(_hasChildren) : base.HasChildren();
    }

    
    private Boolean _linkCollection;

    internal void SetLinkCollection(bool value)
    {
        _linkCollection = value;
    }

    internal bool IsLinkCollection
    {
        get { return _linkCollection; }
    }

    private bool _isMenuEntry;

    internal void SetMenuEntry(bool value)
    {
      _isMenuEntry = value;
    }

    internal bool IsMenuEntry
    {
      get { return _isMenuEntry; }
    }

    private Boolean _rarelyUsed;

    protected internal void SetRarelyUsed(bool value)
    {
      _rarelyUsed = value;
    }

    public override bool IsRarelyUsed
    {
      get { return _rarelyUsed; }
    }

    private Boolean _isSidePanel;
    internal void SetSidePanel(bool value)
    {
      _isSidePanel = value;
    }
    
    /// <summary>
    /// It is a side panel - do not decide if it is an autamically used side panel
    /// </summary>
    public bool IsSidePanel
    {
      get { return _isSidePanel; }
    }

    /// <summary>
    /// Read only by GetChildren(), which logs a warning when building its cache. It does not stop
    /// the lookup.
    /// </summary>
    private bool _childrenAreNotLoaded;
    internal void SetChildrenIsNotLoaded(bool value)
    {
      _childrenAreNotLoaded = value;
    }
  }
}
