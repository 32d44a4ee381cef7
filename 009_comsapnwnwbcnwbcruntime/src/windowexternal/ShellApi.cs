/*
 * Exposes a COM-visible object through which page script drives the shell: starting transactions,
 * navigating to nodes or URLs, and reading the navigation tree, recent items, favorites, single
 * nodes, settings, translations and themed icons. Each instance wraps one session and takes that
 * session's ScriptHandler and ScriptExecutor, which it passes to the script-object conversions and
 * callback invocations. The callback-style getters first check for a success callback. They then
 * queue their work on UI.Thread with BeginRun, return null at once, and later hand the result to
 * success or any exception to error through AsyncHelper. A static enabled flag, shared by all
 * instances, gates the transaction and navigation methods through IsEnabled, and each new instance
 * sets it back to true.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.session;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.nwbcruntime.util;
using com.sap.nw.nwbc.config;
using NwbcThemes;

namespace com.sap.nw.nwbc.nwbcruntime.windowexternal
{
	/// <summary>
	/// AutoDual together with ComVisible(true) exposes the public members to COM clients, including
	/// late-bound script callers; members marked ComVisible(false) are kept out of that interface.
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual)]
	[ComVisible(true)]
	public class ShellApi : IShellApi, IDisposable, ICloneable
	{
#pragma warning disable 419 // Ignore ambiguous reference to XML documentation
		/// <summary>
		/// parent Aspect shell API object in case of NWBC for WPF.
		/// </summary>
		[ComVisible(false)]
		private LShapeApi _lsapi;

		/// <summary>
		/// wrapped <see cref="SapSession"/> object
		/// </summary>
		[ComVisible(false)]
		private SapSession _sapSession;

		/// <summary>
		/// Static, so one value gates every ShellApi instance at once; read by IsEnabled and
		/// written by the constructor and the Enabled property.
		/// </summary>
		[ComVisible(false)]
		private static bool __enabled;

		[ComVisible(false)]
		private readonly ScriptHandler _scriptHandler;

		[ComVisible(false)]
		private readonly ScriptExecutor _scriptExecutor;

		/// <summary>
		/// Shared by all instances and incremented atomically, so concurrent constructors still
		/// receive distinct numbers.
		/// </summary>
		[ComVisible(false)]
		private static int __instanceCounter = 0;

		/// <summary>
		/// Identifies this instance in ToString; the first instance created gets 1.
		/// </summary>
		[ComVisible(false)]
		private readonly int _instanceNumber;
#pragma warning restore 419 // Restore warning for ambiguous reference to XML documentation

		/// <summary>
		/// Compared with == in getObjectFromId, so the match is exact and case-sensitive.
		/// </summary>
		private const string _USERINFO_ = "UserInfo";
		private const string _CONFIGURATION_ = "Configuration";


		/// <summary>
		/// public constructor of this <c>Aspect shell API</c> specialization
		/// </summary>
		/// <para>
		/// Applications use this <c>Aspect shell API</c>
		/// to start transactions, navigate in the NWBC and retrieve session information
		/// </para>
		/// <param name="lsapi">SAP Li navigation API</param>
		/// <param name="sapSession">the <see cref="SapSession"/> instance to be used
		/// for method execution</param>
		public ShellApi(LShapeApi lsapi, SapSession sapSession)
		{
			// The LShapeApi reference is only stored here and released again in Dispose.
			_lsapi = lsapi;
			_sapSession = sapSession;
			// Constructing any instance switches the static flag back on, even if Enabled was set
			// to false earlier, which re-enables all existing instances too.
			__enabled = true;
			// The script handler and executor are read once from the session and kept, so they
			// remain available after Dispose clears _sapSession.
			_scriptHandler = sapSession.ScriptHandler;
			_scriptExecutor = sapSession.ScriptExecutor;
			// Interlocked.Increment returns the incremented value, so numbering starts at 1.
			_instanceNumber = Interlocked.Increment(ref __instanceCounter);
		}

		/// <summary>
		/// is not part of IDisposable interface
		/// </summary>
		public void Dispose()
		{
			// After this, methods that read _sapSession (startTransaction, navigate,
			// addSapSearchProvider) throw NullReferenceException when called.
			_lsapi = null;
			_sapSession = null;
		}

		#region IShellApi Interface

		/// <summary>
		/// Returns the version + number of this API for feature detection
		/// (this https://wiki.mozilla.org/Thunderbird:JavaScript:Feature_detection)
		/// </summary>
		/// <returns>version number</returns>
		[ComVisible(true)]
		public int getVersion()
		{
			// Logs the calling scope and the active connection URL before the enabled check runs,
			// so calls are logged even when access is then denied.
			ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
			// Throws UnauthorizedAccessException while the static flag is off; otherwise the fixed
			// version 1 is returned.
			IsEnabled();
			return 1;
		}

		/// <summary>
		/// starts a transaction by setting up a URL for the transaction request.
		/// </summary>
		/// <param name="tcode">the executable <c>SAP transaction code</c></param>
		/// <param name="options">e.g. the <c>nwbc window mode</c></param>
		[ComVisible(true)]
		public async System.Threading.Tasks.Task startTransaction(string tcode, Object options = null)
		{
			// Starts the measurement before any parsing, so the measured time includes URL
			// building and the dirty-state check.
			StartPerformanceMeasurment(PerformanceMeasurement.MeasurementScenario.SHELLAPI_OPERATION, "start transaction via shellApi => " + tcode);
			ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);

			// Defaults used when options is null: DefaultExternal mode and empty connection
			// parameters, which select the plain CreateNewUrl branch below.
			EpcmNavMode windowMode = EpcmNavMode.DefaultExternal;
			string client = String.Empty;
			string server = String.Empty;
			string serviceNo = String.Empty;
			string systemId = String.Empty;
			if (options != null)
			{
				// Reads the listed properties from the script object into a lookup; only these
				// five keys are consulted.
				var objWrapper = JsHelper.ParseJsObject(options, "windowMode", "client", "server", "serviceNo", "systemId");
				// Convert.ToInt32(null) yields 0, so a null windowMode entry becomes the enum
				// value 0 here, whereas navigate keeps DefaultExternal when the entry is null.
				windowMode = (EpcmNavMode)Convert.ToInt32(objWrapper["windowMode"]);
				// Convert.ToString of a null object returns an empty string, so a missing entry
				// keeps the IsNullOrEmpty checks below false.
				client = Convert.ToString(objWrapper["client"]);
				server = Convert.ToString(objWrapper["server"]);
				serviceNo = Convert.ToString(objWrapper["serviceNo"]);
				systemId = Convert.ToString(objWrapper["systemId"]);
			}
			using (new Footprint((Object)null, "tcode=", tcode, "server=", server, "serviceNo=", serviceNo, "systemId=", systemId, "client=", client, ", windowMode=", windowMode))
			{
				// The enabled check sits inside the Footprint scope, so a denied call still runs
				// the Footprint constructor and its disposal.
				IsEnabled();
				// The as-cast yields null for other connection types; URL creation below still
				// receives that value, but navigation only happens when it is non-null.
				NwbcConnection conn = _sapSession.Connection as NwbcConnection;
				char[] seps = { '?', ' ' };
				// Splits at the first '?' or space into at most two parts and drops empty parts;
				// tcode must not be null. Example: "ABC?x=1" gives transaction "ABC" and
				// parameters "x=1", while "ABC" alone gives "ABC" and "".
				var substr = tcode.Split(seps, 2, StringSplitOptions.RemoveEmptyEntries);
				// If every part was empty (for example an empty tcode), the unsplit tcode is used
				// as the transaction and parameters stay empty.
				string transactionParam = substr.Length>0 ? substr[0] : tcode;
				string decodedParams = substr.Length > 1 ? substr[1] : "";
				string url;
				// A server takes precedence: it builds a remote URL including serviceNo, systemId
				// and client, so client alone is only used when no server is given.
				if (!String.IsNullOrEmpty(server))
				{
					url = UrlTools.CreateNewRemoteUrl(conn, server, serviceNo, systemId, client, transactionParam, decodedParams).Url;
				}
				else if (!String.IsNullOrEmpty(client))
				{
				    url = UrlTools.CreateNewUrl(conn, client, transactionParam, decodedParams).Url;
				}
				else
				{
				    url = UrlTools.CreateNewUrl(conn, transactionParam, decodedParams).Url;
				}
				// Opens modally unless the mode is DefaultExternal and the session has no unsaved
				// changes, in which case the main content is replaced; for example, a dirty
				// session with the default mode still opens modally.
				LsapiNavMode navMode = LsapiNavMode.MODAL_OPEN;
				if (windowMode == EpcmNavMode.DefaultExternal && !(await _sapSession.IsDirty()))
					navMode = LsapiNavMode.MAIN_REPLACE;
				// Without a matching connection, the URL is built but no navigation request is
				// sent and nothing is reported to the caller.
				if (conn != null)
				{
					var requestData = new NavTargetResolvingRequest(url: url, navMode: navMode, alwaysRuntimeAdress: null, saveToHistory: null,
						queryString: null, options: null, session: _sapSession, windowTitle: null, features: null, targetWindow: null, isPostBody: null,
						indexNode: null, navigationContext: null);
					conn.Backend.ResolveAndNavigate(requestData);
				}
			}
		}

		/// <summary>
		/// Navigates within the NWBC to a specified location assiciated with a given node.
		/// </summary>
		/// <param name="target">the target location. Only a node id or absolute URL is allowed as target!</param>
		/// <param name="options">
		/// <para>e.g. the <c>nwbc window mode</c> ("nwbc WPF only"),
		/// 			window features ("PopUp: modal, frameless, width, height, left, top")</para>
		///     <para>Operation modes of the API function (depending on windowMode and whether target is child or not)</para>
		///		<list type="table">
		///			<listheader>
		///				<term>window-mode</term>  <description>target is child</description> <description>target is node</description> <description>target is external</description>
		///			</listheader>
		///			<item>
		///				<term>"current"</term> <description>nav. to child of "this"</description>  <description>nav. to node in "this" window</description> <description>nav. browser in current window</description>
		///			</item>
		///			<item>
		///				<term>"active"</term> <description>nav. to child of "this"</description>  <description>nav. to node in "this" window</description> <description>nav. browser in current window</description>
		///			</item>
		///			<item>
		///				<term>"main"</term> <description>nav. to child of "this"</description> <description>nav. to node in "this" window</description> <description>error</description>
		///			</item>
		///			<item>
		///				<term>"new"</term> <description>nav. to child in new window</description>  <description>error</description>  <description>nav. browser in new window</description>
		///			</item>
		///			<item>
		///				<term>"inbound"</term> <description>nav. to child of "this"</description> <description>nav. to node in "this" window</description> <description>error</description>
		///			</item>
		///			<item>
		///				<term>"outbound"</term> <description>error</description>  <description>nav. to node in sender window</description>  <description>error</description>
		///			</item>
		///			<item>
		///				<term>"targeted"</term><description>nav. to target in targetWindow</description> <description>nav. to target in targetWindow</description> <description>nav. to target in targetWindow</description>
		///			</item>
		///			<item>
		///				<term>"indexpage"</term> <description>error</description> <description>target nav. to node in sender window</description> <description>error</description>
		///			</item>
		///			<item>
		///				<term>"currentandclose"</term> <description>nav. to child, close current window</description> <description>nav. to node, close current window</description> <description>error</description>
		///			</item>
		///		</list>
		/// </param>
        [ComVisible(true)]
        public async void navigate(string target, object options = null)
        {
            // Unlike startTransaction, navigate starts no performance measurement; it only logs
            // the call.
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);

            EpcmNavMode windowMode = EpcmNavMode.DefaultExternal;
            object windowFeatures = null;
            object targetWindow = null;
            object saveToHistory = null;
            object windowTitle = null;
            object postBodyObject = null;
            if (options != null)
            {
                var objWrapper = JsHelper.ParseJsObject(options, "windowMode", "windowFeatures", "targetWindow", "saveToHistory", "windowTitle", "postBodyObject");
                // A missing or null windowMode keeps DefaultExternal; any other value is converted
                // to int and cast to EpcmNavMode.
                windowMode = objWrapper["windowMode"] != null ? (EpcmNavMode)Convert.ToInt32(objWrapper["windowMode"]) : windowMode;
                // These values are passed through unparsed; their format is interpreted by the
                // navigation request handling.
                windowFeatures = objWrapper["windowFeatures"];
                targetWindow = objWrapper["targetWindow"];
                saveToHistory = objWrapper["saveToHistory"];
                windowTitle = objWrapper["windowTitle"];
                postBodyObject = objWrapper["postBodyObject"];
            }
            using (new Footprint((Object)null,
                " ,target=", target,
                " ,windowMode=", windowMode,
                " ,targetWindow=", targetWindow))
            {
                // Runs after option parsing, so malformed options can throw before the enabled
                // check.
                IsEnabled();
                // An empty or "DefaultExternal" target window name is replaced with a unique one
                // built from "WID", the original value and the current UTC ticks, for example
                // "WIDDefaultExternal" followed by the tick count, so each such request gets its
                // own window name.
                if (targetWindow != null && ("".Equals(targetWindow) || "DefaultExternal".Equals(targetWindow)))
                    targetWindow = "WID" + targetWindow + DateTime.UtcNow.Ticks;

                // The post body is built from the script object using the caller's script
                // executor, and is told whether the active connection is of GUI type.
                Postbody postBody = await JsHelper.GetJsPostBodyForDoNavigate(postBodyObject, RuntimeServices.Connections.IsActiveConnectionType(ConnectionType.GUI), _scriptExecutor);

                    // Maps the script-facing window mode to the navigation mode used by the
                    // request.
                    LsapiNavMode lsapiNavigationMode = windowMode.ToLsapiNavMode();
				// When the current session shows the index page node, a modal open is turned into
				// an open in the main window.
				if (_sapSession.Node.Id == "__INDEX_PAGE__" && lsapiNavigationMode == LsapiNavMode.MODAL_OPEN)
					lsapiNavigationMode = LsapiNavMode.MAIN_OPEN;


                NwbcConnection conn = _sapSession.Connection as NwbcConnection;
                // No navigation happens without a matching connection; the case is only logged as
                // a warning.
                if (conn != null)
                {
                    //Replacing null postbody with empty string in order to be able to create new empty postbody object in nwbc core
                    var requestData = new NavTargetResolvingRequest(url: target, navMode: lsapiNavigationMode, alwaysRuntimeAdress: null,
                        saveToHistory: saveToHistory, queryString: postBody.AsStringQuery, options: "", session: _sapSession, windowTitle: windowTitle,
                        features: windowFeatures, targetWindow: targetWindow, isPostBody: false, indexNode: null, navigationContext: null);
                    // Only the post body's string query form is sent, and isPostBody is explicitly
                    // false.
                    conn.Backend.ResolveAndNavigate(requestData);
                }
                else
                    Log.Warn("ShellApi.navigate: No NwbcConnection found for SapSession: " + _sapSession);
            }
        }

        /// <inheritdoc />
        [ComVisible(true)]
        public object getNavigationTree(object success, object error = null)
		{
			// Without a success callback there is nowhere to deliver the tree, so the work is
			// skipped entirely.
			ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);

			if (success == null)
			{
				Log.Verbose("ShellApi.getNavigationTree returns null, because success callback is not defined");
				return null;
			}
			// The tree is delivered through the callback; the return value of the internal method
			// is ignored and script receives null.
			InternalGetNavigationTree(success, error);
			return null;
		}

		[ComVisible(false)]
		internal object InternalGetNavigationTree(object success, object error)
		{
			// Captured by the queued lambda; it is read right after BeginRun returns, so it is
			// non-null only if the queued work has already assigned it by then.
			JsNode root = null;
			using (new Footprint<Ambits.WindowExternal>())
			{
				UI.Thread.BeginRun(async (TaskState state, object[] args) =>
				{
					try
					{
						// Converts from the federated virtual root, then populates its children,
						// passing depth 0 to both steps.
						var runtimeRoot = RuntimeServices.Nodes.FederatedVirtualRoot;
						root = await JsNode.ConvertToJsNode(runtimeRoot, 0, null, null, _scriptHandler, _scriptExecutor);
						await JsNode.PopulateChildren(root, runtimeRoot, 0, _scriptHandler, _scriptExecutor);
						// Any exception from the conversion or from the success callback itself is
						// routed to the error callback instead of reaching the caller.
						var result = await AsyncHelper.InvokeCallback(success, new object[] { root }, _scriptHandler, _scriptExecutor);
					}
					catch (Exception ex)
					{
						// Only the exception message is logged; the whole exception object goes to
						// the error callback.
						Log.Error("ShellApi.getNavigationTree fails when callíng internal api method: ", ex.Message);
						AsyncHelper.ErrorHandler(ex, error, _scriptHandler, _scriptExecutor);
					}
				});
			}
			return root;
		}

		/// <inheritdoc />
		[ComVisible(true)]
		public object getRecentsLRU(object success, object error = null)
		{
			// Same pattern as getNavigationTree: nothing is queued when success is null, and the
			// result only reaches script through the callback.
			ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);

			if (success == null)
			{
				Log.Verbose("ShellApi.getRecentsLRU returns null, because success callback is not defined");
				return null;
			}
			InternalGetRecentsLru(success, error);
			return null;
		}

		[ComVisible(false)]
		internal object InternalGetRecentsLru(object success, object error)
		{
			// Read right after BeginRun returns, so it holds the array only if the queued work ran
			// before that point.
			object jsArray = null;
			using (new Footprint())
			{
				// This lambda is synchronous, so InvokeCallback is started but not awaited and its
				// outcome is held in the unused result variable.
				UI.Thread.BeginRun((TaskState state, object[] args) =>
				{
					try
					{
						// An empty recents list produces an empty script array that is still
						// passed to success.
						IRecent[] recents = RuntimeServices.RuntimeContent.GetRecentsLru();
						jsArray = createBaseLinkJsArray(recents);

						var result = AsyncHelper.InvokeCallback(success, new object[] { jsArray }, _scriptHandler, _scriptExecutor);
					}
					catch (Exception e)
					{
						Log.Error("ShellApi.getRecentsLRU fails when callíng internal api method: ", e.Message);
						AsyncHelper.ErrorHandler(e, error, _scriptHandler, _scriptExecutor);
					}
				});
			}
			// Callers in this class ignore this value; the public getter returns null.
			return jsArray;
		}

		/// <inheritdoc />
		[ComVisible(true)]
		public object getRecentsMFU(object success, object error = null)
		{
			// Mirrors getRecentsLRU, differing only in the source list (GetRecentsMfu instead of
			// GetRecentsLru).
			ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);

			if (success == null)
			{
				Log.Verbose("ShellApi.getRecentsMFU returns null, because success callback is not defined");
				return null;
			}
			InternalGetRecentsMfu(success, error);
			return null;
		}

		[ComVisible(false)]
		internal object InternalGetRecentsMfu(object success, object error)
		{
			object jsArray = null;
			using (new Footprint())
			{
				// Synchronous lambda as in the LRU case; the callback invocation is not awaited
				// here either.
				UI.Thread.BeginRun((TaskState state, object[] args) =>
				{
					try
					{
						// An empty list still reaches success as an empty script array.
						IRecent[] recents = RuntimeServices.RuntimeContent.GetRecentsMfu();
						jsArray = createBaseLinkJsArray(recents);

						var result = AsyncHelper.InvokeCallback(success, new object[] { jsArray }, _scriptHandler, _scriptExecutor);
					}
					catch (Exception e)
					{
						Log.Error("ShellApi.getRecentsMFU fails when callíng internal api method: ", e.Message);
						AsyncHelper.ErrorHandler(e, error, _scriptHandler, _scriptExecutor);
					}
				});
			}
			return jsArray;
		}

		/// <inheritdoc />
		[ComVisible(true)]
		public void addSapSearchProvider(String url)
		{
			// Registers the URL with the search providers against this session; no enabled check
			// or call logging is done here.
			using (new Footprint((Object)null, "url=", url))
			{
				RuntimeServices.SearchProviders.DynamicSearchProviderAdded(_sapSession, url);
			}
		}

		/// <inheritdoc />
		[ComVisible(true)]
		public object getFavorites(object success, object error = null)
		{
			// Callback-style like the other getters; favorites are fetched asynchronously inside
			// the queued work.
			ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);

			if (success == null)
			{
				Log.Verbose("ShellApi.getFavorites returns null, because success callback is not defined");
				return null;
			}
			InternalGetFavorites(success, error);
			return null;
		}

		[ComVisible(false)]
		internal object InternalGetFavorites(object success, object error)
		{
			object jsArray = null;
			using (new Footprint())
			{
				// Async lambda: awaiting GetFavorites means the callback fires only after
				// favorites are loaded, and its invocation is awaited.
				UI.Thread.BeginRun(async (TaskState state, object[] args) =>
				{
					try
					{
						IFavorite[] favorites = await RuntimeServices.RuntimeContent.GetFavorites();

						// Favorites carry no post body, so each node gets an empty post body
						// string.
						jsArray = createFavoritesJsArray(favorites);

						var result = await AsyncHelper.InvokeCallback(success, new object[] { jsArray }, _scriptHandler, _scriptExecutor);
					}
					catch (Exception e)
					{
						Log.Error("ShellApi.getFavorites fails when callíng internal api method: ", e.Message);
						AsyncHelper.ErrorHandler(e, error, _scriptHandler, _scriptExecutor);
					}
				});
			}
			return jsArray;
		}

		/// <inheritdoc />
		public object getIndexNode()
		{
			// IndexPageNode is used without a null check, so a missing index node throws
			// NullReferenceException here.
			Node nwbcCoreNode = RuntimeServices.Nodes.IndexPageNode;
			JsNode node = new JsNode(nwbcCoreNode.Id, nwbcCoreNode.DisplayName, nwbcCoreNode.Url, "", 0, _scriptHandler, _scriptExecutor);
			// Uses an icon from settings for the node URL when one exists, otherwise the built-in
			// key "index48x48".
			SetIconUrl(node, "index48x48");
			return node;
		}

		/// <inheritdoc />
		public object getEasyAccessNode()
		{
			JsNode node = null;
			// Unlike getIndexNode, a missing easy-access node is allowed and yields null, and no
			// icon is set.
			Node nwbcCoreNode = RuntimeServices.Nodes.EasyAccessPageNode;
			if (nwbcCoreNode != null)
				node = new JsNode(nwbcCoreNode.Id, nwbcCoreNode.DisplayName, nwbcCoreNode.Url, "", 0, _scriptHandler, _scriptExecutor); // Empty postbody string, because in the other place in the object model this way a postbody object is created
			return node;
		}

		/// <summary>
		/// Leaves IconUrl unchanged when the URL has no configured icon path and the default key is
		/// not set.
		/// </summary>
		private static void SetIconUrl(JsNode node, string defaultIconKey)
		{
			string iconPath;
			var iconUrl = node.getUrl();
			// Both conditions are needed: an icon path is only looked up for a set URL, and a
			// failed lookup falls through to the default key.
			if (iconUrl.IsSet() && NwbcRuntimeUtil.TryToGetIconPathFromSettings(out iconPath, iconUrl))
			{
				var iconUris = new Icons();
				iconUris.AddOrReplaceIconUri(new NodeIconUri(iconPath, NodeIconType.STANDARD));
				// Picks the best valid 48x48 URL from the single standard icon, then passes it to
				// GetBase64Icon as a theme key; if the theme has no such key the result is null.
				node.IconUrl = iconUris.ToResIcons().BestValidIconUrl48X48;
				node.IconUrl = GetBase64Icon(node.IconUrl);
			}
			else if(defaultIconKey.IsSet())
			{
				node.IconUrl = GetBase64Icon(defaultIconKey);
            }
        }

        // returns the Base64 representation of the requested icon
        private static string GetBase64Icon(string iconKey, bool rtl = false)
        {
            // Returns a data URI only for keys the current theme knows; any other key gives null.
            if (ThemeManagerFacade.Implementor.ContainsIcon(iconKey))
            {
                // The size is taken from the key text, with "48x48" checked first. Example:
                // "index48x48" becomes a 48 by 48 PNG data URI, while a key naming neither size
                // returns null even if the theme contains it.
                if (iconKey.Contains("48x48"))
                    return  "data:image/png;base64," + ThemeManagerFacade.Implementor.GetBase64StringForIcon(iconKey, 48.0, 48.0, rtl);
                else if(iconKey.Contains("16x16"))
                {
                    return "data:image/png;base64," + ThemeManagerFacade.Implementor.GetBase64StringForIcon(iconKey, 16.0, 16.0, rtl);
                }
                else
                    return null;
            }
            else
                return null;
        }

        /// <inheritdoc />
        [ComVisible(true)]
        public object getNodeById(String id)
        {
            // Runs the lookup on a thread pool thread and blocks the caller until it completes;
            // failures surface from Wait as an AggregateException.
            Task<JsNode> task = System.Threading.Tasks.Task.Run(async () =>
            {
                var node = await RuntimeServices.Nodes.FindNodeById(id);
                // An unknown id returns null to the caller instead of throwing.
                if (node == null) return null;
                var res = await JsNode.ConvertToJsNode(node, 0, null, node.DisplayName, _scriptHandler, _scriptExecutor);
                return res;
            });
            task.Wait();
            return task.Result;
        }


        /// <inheritdoc />
        [ComVisible(true)]
		public object getNodeById(String id, object success, object error = null)
		{
			using (new Footprint<Ambits.WindowExternal>())
			{
                ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);

				// Without a success callback, nothing is queued and no lookup happens.
				if (success == null)
				{
					Log.Verbose("ShellApi.getNodeById returns null, because success callback is not defined");
					return null;
				}

				UI.Thread.BeginRun(async (TaskState state, object[] args) =>
				{
					try
					{
                        Node node = await RuntimeServices.Nodes.FindNodeById(id);
                        JsNode jsNode = null;
                        // An unknown id is not treated as an error: success is invoked with null.
                        if (node != null)
                        {
                            jsNode = await JsNode.ConvertToJsNode(node, 0, null, node.DisplayName, _scriptHandler, _scriptExecutor);
                        }

                        // Not awaited, so exceptions raised inside the callback's task are not
                        // caught by the handler below.
                        var result = AsyncHelper.InvokeCallback(success, new object[] { jsNode }, _scriptHandler, _scriptExecutor);
					}
					catch (Exception e)
					{
						Log.Error("ShellApi.getNodeById fails when callíng internal api method: ", e.Message);
						AsyncHelper.ErrorHandler(e, error, _scriptHandler, _scriptExecutor);
					}
				});
			}
			// The node is always delivered through the callback; the direct return value is null.
			return null;
		}

		/// <inheritdoc />
		[ComVisible(true)]
		public Object getLocalizationInfo()
		{
			// A new object is created on each call; no instance state is used.
			return new JsLocalizationInfo();
		}

		/// <inheritdoc />
		[ComVisible(true)]
		public Object getAdminSettingValueByName(String name)
		{
			// A name that is not set returns null without querying the configuration.
			if (name.IsSet())
				return NwbcConfiguration.Instance.GetSinglePropertyValueByString(name);
			return null;
		}

		/// <inheritdoc />
		[ComVisible(true)]
		public Object getObjectFromId(String id)
		{
			// Each call builds a new JsSystemInfo and returns only the requested part; any other
			// id yields null.
			if (id == _USERINFO_)
			{
				JsSystemInfo info = new JsSystemInfo();
				return info.getUserInfo();
			}
			else if (id == _CONFIGURATION_)
			{
				JsSystemInfo info = new JsSystemInfo();
				return info.getConfiguration();
			}

			return null;
		}

		/// <inheritdoc />
		[ComVisible(true)]
		public String getTranslatedText(string id)
		{
			// Maps the id to a text id first, then looks up its translation.
			return Translation.Get(NwbcTextID.Get(id));
		}

        /// <inheritdoc />
        [ComVisible(true)]
        public string getThemedIconUrl(string id, bool rtl)
        {         
            // Same lookup as node icons, with rtl passed to the theme; unknown keys or keys
            // without a size suffix return null.
            return GetBase64Icon(id, rtl);
        }

        #region ShellApi Interface for JS 

        /// <inheritdoc />
        [ComVisible(true)]
		public object getSystemInfo()
		{
			// A new object is returned on each call, not one cached in this instance.
			return new JsSystemInfo();
		}

        #endregion ShellApi Interface for JS
        #endregion IShellApi Interface

        #region Object Methods

        /// <summary>
        /// Clones report the same number, since Clone copies _instanceNumber.
        /// </summary>
        public override string ToString()
		{
			return "ShellApi#" + _instanceNumber;
		}

		public object Clone()
		{
			// Shallow copy: the clone shares the session, script handler, executor and LShapeApi
			// references, and disposing one does not clear the other's fields.
			return MemberwiseClone();
		}

		#endregion Object Methods

		#region ShellApi specific accessors

		/// <summary>
		/// Doing things with this ShellApi while disabled will result in <see cref="System.UnauthorizedAccessException"/>.
		/// <para>Enable this field at any time in ShellApi scope to allow operation or
		/// disable this field for security reasons.</para>
		/// </summary>
		[ComVisible(false)]
		public static bool Enabled
		{
			// Static, so setting it on one instance affects all of them, until the next
			// constructor sets it to true again.
			get { return __enabled; }
			set { __enabled = value; }
		}

		#endregion ShellApi specific accessors

		#region private methods

		/// <summary>
		/// remote debugging endpoint
		/// </summary>
		/// <param name="message"></param>
        [ComVisible(true)]
		public void trace(string message)
		{
			// Writes script-supplied text to the debug log with a fixed prefix; no enabled check
			// is applied.
			Log.Debug("{ShellApi} " + message);
		}

		/// <summary>
		/// Among the methods here, only getVersion, startTransaction and navigate call this check.
		/// </summary>
		[ComVisible(false)]
		private static void IsEnabled()
		{
			if (!__enabled)
				throw new UnauthorizedAccessException("Access to ShellApi is denied.");
		}

		/// <summary>
		/// NoInlining stops the JIT from merging this method into its caller, which would shift the
		/// frame offset 1 that Scope.Current is given.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[ComVisible(false)]
		private static string GetScope()
		{
			return Scope.Current(1);
		}

		[ComVisible(false)]
		private static string CurrentUrl
		{
			get
			{
				// Falls back to null when there is no active connection; the value is used only
				// for call logging.
				var conn = RuntimeServices.Connections.ActiveConnection;
				if (conn != null)
					return conn.Url;
				return null;
			}
		}

		/// <summary>
		/// Copies each link into a JsNode with its post body, then converts the list into a script
		/// array with the stored script handler; an empty input gives an empty array.
		/// </summary>
		[ComVisible(false)]
		private object createBaseLinkJsArray(IEnumerable<IBaseLink> recents)
		{
			List<JsNode> nodeList = new List<JsNode>();
			foreach (IBaseLink baseLink in recents)
			{
				nodeList.Add(new JsNode(baseLink.NodeId, baseLink.DisplayName, baseLink.Url, baseLink.Postbody, 0, _scriptHandler, _scriptExecutor));
			}
			using (new Footprint((Object)null, "[", nodeList.Count, "]"))
			{
				// CreateJsArray receives a plain object array, so the typed list is copied element
				// by element.
				Object[] ar = new object[nodeList.Count];
				for (int i = 0; i < nodeList.Count; i++)
				{
					ar[i] = nodeList[i];
				}
				var jsArray = JsHelper.CreateJsArray(ar, _scriptHandler);
				return jsArray;
			}
		}

		/// <summary>
		/// Same conversion as createBaseLinkJsArray, but uses the favorite's Name as display text
		/// and an empty post body.
		/// </summary>
		[ComVisible(false)]
		private object createFavoritesJsArray(IEnumerable<IFavorite> favorites)
		{

			List<JsNode> nodeList = new List<JsNode>();
			foreach (IFavorite favorite in favorites)
			{
				nodeList.Add(new JsNode(favorite.NodeId, favorite.Name, favorite.Url, "", 0, _scriptHandler, _scriptExecutor));
			}
			using (new Footprint((Object)null, "[", nodeList.Count, "]"))
			{
				Object[] ar = new object[nodeList.Count];
				for (int i = 0; i < nodeList.Count; i++)
				{
					ar[i] = nodeList[i];
				}
				var jsArray = JsHelper.CreateJsArray(ar, _scriptHandler);
				return jsArray;
			}
		}

		/// <summary>
		/// Enables two KPIs, end-to-end response time and CPU/memory changes, before starting the
		/// scenario; the extra arguments are then logged to the same measurement.
		/// </summary>
		private void StartPerformanceMeasurment(PerformanceMeasurement.MeasurementScenario scenario, params object[] args)
		{
			PerformanceKpiBits kpisToMeasure = new PerformanceKpiBits();
			kpisToMeasure.Set(PerformanceKpiBits.END_TO_END_RESPONSE_TIME);
			kpisToMeasure.Set(PerformanceKpiBits.CPU_MEMORY_CHANGES);
			PerformanceMeasurement.StartMeasurement(scenario, kpisToMeasure);
			PerformanceMeasurement.LogToMeasurement(scenario, args);
		}
		#endregion private methods
	}
}
