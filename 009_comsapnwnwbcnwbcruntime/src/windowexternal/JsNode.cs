/*
 * Wraps a navigation node as a COM-visible object that page scripts can query for its id, name,
 * url, flags and icon, and whose children load on demand. ConvertToJsNode builds a wrapper from a
 * model Node and turns its icon into a 48x48 PNG data URI where the theme knows it. When a script
 * calls getChildren, the request runs through AsyncHelper. InternalGetChildren then, on the UI
 * thread, loads the children once through LoadChildren and PopulateChildren, which look the node
 * up by id and convert its filtered children one level deeper. The loaded list goes to the
 * script's success callback as a script array, and failures go to the error callback.
 */
namespace com.sap.nw.nwbc.nwbcruntime.windowexternal {
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;
  using System.Threading.Tasks;
  using com.sap.nw.nwbc.model.api.windowexternal;
  using com.sap.nw.nwbc.model.node;
  using com.sap.nw.nwbc.model.runtime;
  using com.sap.nw.nwbc.nwbcruntime.navigation.core;
  using com.sap.nw.nwbc.nwbcruntime.util;
  using com.sap.nw.nwbc.translation.api;
  using com.sap.nw.nwbc.uiutil.api;
  using com.sap.nw.nwbc.uiutil.implementation;
  using com.sap.nw.nwbc.util;
  using com.sap.nw.nwbc.util.trace;
  using com.sap.nw.nwbc.util.trace.ambit;
  using NwbcThemes;
  using Task = System.Threading.Tasks.Task;

  /// <summary>
  /// AutoDual exposes the public get methods to script through COM, while members marked
  /// ComVisible(false) are kept off that interface.
  /// </summary>
  [ComVisible(true)]
  [ClassInterface(ClassInterfaceType.AutoDual)]
  public class JsNode : IJsNode {
    private readonly string _id;
    private readonly string _displayName;
    private string _description = "";
    private bool _disabled;
    private bool _emphasized;
    private bool _hidden;
    /// <summary>
    /// Set only after a successful populate; while it is false, every getChildren call tries to
    /// load again.
    /// </summary>
    private bool _childrenLoaded;
    /// <summary>
    /// Comes from the model's HasChildren at conversion, so hasChildren can report children before
    /// any are loaded.
    /// </summary>
    private bool _hasChildren;
    private string _iconUrl = "";
    private readonly string _url;
    private string _postbody = "";
    private string _homePageDisplayName;
    private bool _isServiceMap;
    private readonly List<IJsNode> _children = new List<IJsNode>();
    /// <summary>
    /// Pending load shared by overlapping getChildren calls so the children are fetched once;
    /// cleared after it finishes.
    /// </summary>
    private Task _childrenLoading;
    /// <summary>
    /// Depth in the tree; children are created with this value plus one.
    /// </summary>
    private readonly int _level;
    private readonly ScriptHandler _scriptHandler;
    private readonly ScriptExecutor _scriptExecutor;
    internal const string WorkcenterPictogramName = "workcenter48x48";

    public JsNode(string id, string displayName, string url, string postbody, int level, ScriptHandler scriptHandler, ScriptExecutor scriptExecutor) {
      _scriptHandler = scriptHandler;
      _scriptExecutor = scriptExecutor;
      this._id = id;
      this._displayName = displayName;
      _url = url;
      _postbody = postbody;
      _level = level;
    }

    public string getId() {
      return _id;
    }

    public string getDisplayName() {
      return _displayName;
    }

    public string getDescription() {
      return _description;
    }

    public string getUrl() {
      return _url;
    }

    public string getPostbody() {
      return _postbody;
    }

    public int getLevel() {
      return _level;
    }

    public bool hasChildren() {
      // True when children are already loaded or when the model said there are some, even if none
      // have been fetched yet.
      if (_children.Count > 0 || _hasChildren) return true;
      return false;
    }

    public bool childrenLoaded() {
      return _childrenLoaded;
    }

    /// <summary>
    /// Always returns null at once, and the children reach the script only through the success
    /// callback. Without a success callback nothing is loaded and the error callback is not called.
    /// </summary>
    public object getChildren(object success, object error = null) {
      if (success == null) {
        Log.Verbose("JsNode.getChildren returns null, because success callback is not defined");
        return null;
      }

      AsyncHelper.AsyncDelegate dlg = InternalGetChildren;
      AsyncHelper.AsyncExecute(new object[] { success, error }, dlg);

      return null;
    }

    public bool getIsDisabled() {
      return _disabled;
    }

    public bool getIsEmphasized() {
      return _emphasized;
    }

    public bool getIsHidden() {
      return _hidden;
    }

    public string getIconUrl() {
      return _iconUrl;
    }

    public string getHomePageDisplayName() {
      return _homePageDisplayName;
    }

    public bool getIsServiceMap() {
      return _isServiceMap;
    }

    [ComVisible(false)]
    internal object InternalGetChildren(object[] args) {
      object jsArray = null;

      object success = args[0];
      object error = args[1];

      using (new Footprint<Ambits.WindowExternal>("nodeId=", _id, "displayName=", _displayName)) {
        UI.Thread.BeginRun(async (state, par) => {
          try {
            using (new Footprint(_displayName, "Loaded=", _childrenLoaded, "[", _children.Count, "]")) {
              if (!_childrenLoaded) {
                // A call that arrives during a load awaits the same task instead of starting a
                // second populate.
                if (_childrenLoading == null) _childrenLoading = LoadChildren();
                Task loading = _childrenLoading;
                try {
                  await loading;
                } finally {
                  // Only the call that still sees its own task clears the field, so a newer load
                  // started meanwhile is kept.
                  if (_childrenLoading == loading) _childrenLoading = null;
                }
              }

              // The list is copied into an object array, which is then turned into a script array
              // for the callback.
              object[] array = new object[_children.Count];
              for (int i = 0; i < _children.Count; ++i) {
                array[i] = _children[i];
              }

              jsArray = JsHelper.CreateJsArray(array, _scriptHandler);
              await AsyncHelper.InvokeCallback(success, new[] { jsArray }, _scriptHandler, _scriptExecutor);
            }
          } catch (Exception e) {
            Log.Error("JsNode.getChildren fails when calling internal api method: ", e.Message);
            // Any failure, including one thrown by the success callback, is logged and passed to
            // the script's error callback.
            AsyncHelper.ErrorHandler(e, error, _scriptHandler, _scriptExecutor);
          }
        });
      }

      return jsArray;
    }

    private async Task LoadChildren() {
      // Looks the node up again by id; a null result leaves the wrapper unloaded, so a later
      // request retries.
      Node node = await RuntimeServices.Nodes.FindNodeById(_id);
      await PopulateChildren(this, node, _level, _scriptHandler, _scriptExecutor);
    }

    /// <summary>
    /// Exceptions are logged and swallowed, so awaiting callers never see a fault; ChildrenLoaded
    /// then stays false and the next request loads again.
    /// </summary>
    internal static async Task PopulateChildren(
      JsNode jsNode,
      Node node,
      int level,
      ScriptHandler scriptHandler,
      ScriptExecutor scriptExecutor
    ) {
      using (new Footprint<Ambits.WindowExternal>(" ,Node=", node, " ,jsNode=", jsNode)) {
        try {
          if (node != null) {
            // Children sit one level deeper: a parent at level 1 produces children at level 2.
            level++;

            List<Task<JsNode>> childTasks = new List<Task<JsNode>>();
            foreach (Node child in await node.FilterChildren(
              FilterFlags.PortalService | FilterFlags.SubfoldersRequested
            )) {
              // Conversions are started without awaiting, so they run at the same time.
              childTasks.Add(
                ConvertToJsNode(child, level, jsNode, null, scriptHandler, scriptExecutor)
              );
            }

            // WhenAll keeps the order of the filtered children, whichever conversion finishes
            // first.
            JsNode[] children = await Task.WhenAll(childTasks);
            jsNode.Children.AddRange(children);
            jsNode.ChildrenLoaded = true;
          }
        } catch (Exception ex) {
          Log.LogException(ex, "Avoided potential AsyncVoid crash");
        }
      }
    }

    /// <summary>
    /// Returns null for a null node. optionalRootTitle is only checked for null: a node with no
    /// parent and no title gets the translated index page text and an empty url. Every other node
    /// takes its own id, name and url, each empty when not set. The postbody is always empty.
    /// </summary>
    internal static async Task<JsNode> ConvertToJsNode(Node node, int level, JsNode parent, string optionalRootTitle,
      ScriptHandler scriptHandler, ScriptExecutor scriptExecutor) {
      if (node == null) return null;
      string id = string.Empty;
      if (node.Id.IsSet()) id = node.Id;
      string displayName = string.Empty;
      string url = string.Empty;
      if (parent == null && optionalRootTitle == null)  // Root Workcenter
        displayName = Translation.Get(NwbcTextID.SH_INDEX_PAGE);
      else {
        if (node.DisplayName.IsSet()) displayName = node.DisplayName;
        if (node.Url.IsSet()) url = node.Url;
      }

      string postbody = string.Empty;

      NavigationFolder navFolder = null;
      if (node is NavigationFolder) {
        navFolder = (NavigationFolder)node;

        // Icon uris are identified on folders before the initializer below reads IconUris.
        navFolder.IdentifyIconUris();
      }

      var jsNode =
        new JsNode(id,
            displayName,
            url,
            postbody,
            level,
            scriptHandler,
            scriptExecutor) {
          Description = node.Description,
          Disabled = node.IsDisabled,
          Emphasized = node.IsEmphasized,
          Hidden = node.IsHidden,
          IconUrl =
            node.IconUris                        // List of different icon types
              .ToResIcons()                      // Separate the icon types
              .BestValidIconUrl48X48,            // Only get one icon url for the js layer
          HasChildren = await node.HasChildren(),
          ChildrenLoaded = false,
          IsServieMap = node.IsServiceMap,
          HomePageDescription = (navFolder != null) ? navFolder.HomePageDisplayName : null,
        };

      if (node.Parent == null && !jsNode.IconUrl.IsSet()) {
        // If this is the root node and we don't have an icon id, then we MUST let the root have
        // the workcenter icon
        jsNode.IconUrl = "data:image/png;base64," +
          ThemeManagerFacade.Implementor.GetBase64StringForIcon(
            WorkcenterPictogramName, 48, 48, false);
      }

      // For a root node the block above may already have set a data URI; if the theme manager does
      // not recognise the final url, the root gets the workcenter pictogram again, replacing any
      // url it had.
      if (ThemeManagerFacade.Implementor.ContainsIcon(jsNode.IconUrl)) {
        // Icon for protocol icon:abc => Get svg icon from the UX icon package => convert to png
        jsNode.IconUrl = "data:image/png;base64," +
          ThemeManagerFacade.Implementor.GetBase64StringForIcon(
            jsNode.IconUrl, 48, 48, false);
      } else if (node.Parent == null) {
        // If this is the root node and we don't have an icon, then we MUST let the root have the workcenter icon
        jsNode.IconUrl = "data:image/png;base64," +
          ThemeManagerFacade.Implementor.GetBase64StringForIcon(
            WorkcenterPictogramName, 48, 48, false);
      }

      return jsNode;
    }

    /// <summary>
    /// Appends without setting ChildrenLoaded, so a later getChildren still runs a load, which adds
    /// the fetched children after these.
    /// </summary>
    internal void AddChild(IJsNode childNode) {
      _children.Add(childNode);
    }

    [ComVisible(false)]
    public bool HasChildren {
      set { _hasChildren = value; }
    }

    [ComVisible(false)]
    internal bool ChildrenLoaded {
      set { _childrenLoaded = value; }
    }

    [ComVisible(false)]
    internal string Description {
      set { _description = value; }
    }

    [ComVisible(false)]
    internal bool Disabled {
      set { _disabled = value; }
    }

    [ComVisible(false)]
    internal bool Emphasized {
      set { _emphasized = value; }
    }

    [ComVisible(false)]
    internal bool Hidden {
      set { _hidden = value; }
    }

    [ComVisible(false)]
    internal string IconUrl {
      get { return _iconUrl; }
      set { _iconUrl = value; }
    }

    [ComVisible(false)]
    internal string HomePageDescription {
      set { _homePageDisplayName = value; }
    }

    [ComVisible(false)]
    internal bool IsServieMap {
      set { _isServiceMap = value; }
    }

    [ComVisible(false)]
    internal List<IJsNode> Children { get => _children; }

    #region ToString
    /// <summary>
    /// Name followed by id in brackets, for example "Inbox [42]".
    /// </summary>
    public override string ToString() {
      return _displayName + " [" + _id + "]";
    }
    #endregion
  }
}
