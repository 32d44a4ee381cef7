using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.nwbcruntime.navigation.core;
using com.sap.nw.nwbc.nwbcruntime.deviceconfig;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.uiutil.api;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using System.Xml;
using Task = System.Threading.Tasks.Task;

using com.sap.nw.nwbc.model.node;
using NwbcThemes;

namespace com.sap.nw.nwbc.nwbcruntime.services {
	/// <summary>
	/// Used to query your backend system for nodes that match certain search criteria.
	/// </summary>
	public struct SearchParams {
		/// <summary>
		/// Service name. Not optional!
		/// </summary>
		public String Service;
		/// <summary>
		/// The role id of the node.
		/// </summary>
		public String Role;
		/// <summary>
		/// The vendor node id
		/// </summary>
		public String NodeId;
		/// <summary>
		/// The desired WDA alias
		/// </summary>
		public String Wda;
		/// <summary>
		/// Transaction code of the node.
		/// </summary>
		public String Transaction;
		/// <summary>
		/// Url of the node.
		/// </summary>
		public String Url;
		/// <summary>
		/// Whether the result should be expanded or not. Expanded results will provide additional attributes ('is_favorite', 'is_pinned', ...) of a node.
		/// </summary>
		public Boolean Expand;
		/// <summary>
		/// The connection to query.
		/// </summary>
		public Connection Connection;
		/// <summary>
		/// Whether the parameter object is initialized or not.
		/// </summary>
		public Boolean IsSet {
			get {
				// Service and Expand are ignored here; the parameters count as set once any search
				// criterion is present.
				if(!Role.IsSet() && !NodeId.IsSet() && !Wda.IsSet() && !Transaction.IsSet() && !Url.IsSet())
					return false;
				return true;
			}
		}
		/// <summary>
		/// Compares each member of the other object with the one held by this instance.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj) {
			// Throws InvalidCastException for other types and NullReferenceException for null.
			// Expand and Connection are compared as well, matching GenerateKey.
			SearchParams other = (SearchParams)obj;
			if(other.Expand != Expand)
				return false;
			if(other.Connection != Connection)
				return false;
			if(other.Wda != Wda)
				return false;
			if(other.Url != Url)
				return false;
			if(other.Transaction != Transaction)
				return false;
			if(other.Role != Role)
				return false;
			if(other.NodeId != NodeId)
				return false;
			if(other.Service != Service)
				return false;
			return true;
		}

		public override int GetHashCode() {
			return GenerateKey().GetHashCode();
		}

		/// <summary>
		/// Return a string consisting of all set parameters to be used as key in search cache.
		/// </summary>
		/// <returns></returns>
		public String GenerateKey() {
			// Unset fields are skipped; each set field is labelled and escaped, and the expand mode
			// and connection url are appended.
			String ret = Service + (Role.IsSet() ? "&role=" + Uri.EscapeDataString(Role) : "") + (NodeId.IsSet() ? "&nodeid=" + Uri.EscapeDataString(NodeId) : "") + (Wda.IsSet() ? "&wda=" + Uri.EscapeDataString(Wda) : "") + (Transaction.IsSet() ? "&tr=" + Uri.EscapeDataString(Transaction) : "") + (Url.IsSet() ? "&url=" + Uri.EscapeDataString(Url) : "") + "&expand=" + Expand + "&conn=" + Connection?.Url;
			return ret;
		}
	}

	/// <summary>
	/// Stores ABAP results for caching purposes.
	/// </summary>
	public static class AssociatedCache {

		static Dictionary<String, List<Node>> _cache = new Dictionary<string, List<Node>>();

		/// <summary>
		/// The key includes the connection url and expand mode, so they do not share one entry.
		/// </summary>
		public static void AddToCache(SearchParams query, List<Node> nodes) {
			var key = query.GenerateKey();
			lock (_cache) {
				if (!_cache.ContainsKey(key))
					_cache.Add(key, nodes);
				else
					_cache[key] = nodes;
			}

		}
		public static List<Node> GetFromCache(SearchParams query) {
			List<Node> nodes;
			// Reads under the same lock that AddToCache takes.
			lock (_cache) {
				_cache.TryGetValue(query.GenerateKey(), out nodes);
			}
			return nodes;
		}
		public static void DeleteCache() {
			lock (_cache) {
				_cache.Clear();
			}
		}
		public static bool IsQueryInCache(SearchParams query) {
			lock (_cache) {
				return _cache.ContainsKey(query.GenerateKey());
			}
		}
	}

	/// <summary>
	/// Queries your backend system for nodes matching certain criteria and parses the result into a list of nodes.
	/// </summary>
	public static class AssociatedWebservice {
		/// <summary>
		/// Adds the parameter part to the URL query string.
		/// </summary>
		/// <param name="url"></param>
		/// <param name="paramName"></param>
		/// <param name="newParamValue"></param>
		private static void AddUrlParameter(ref String url, String paramName, String newParamValue) {
			// Appends with "?" for the first parameter and "&" afterwards; only the value is
			// escaped, never the name.
			if (!url.Contains("?")) {
				url = url + "?";
				url = url + paramName + "=" + Uri.EscapeDataString(newParamValue);
			} else {
				url = url + "&";
				url = url + paramName + "=" + Uri.EscapeDataString(newParamValue);
			}
		}

		/// <summary>
		/// Calls your backend webservice matching the search criteria.
		/// </summary>
		public static async Task<List<Node>> GetAssociated(SearchParams query, System.Threading.CancellationToken ct) {
			List<Node> foundNodes = null;
			
			if(!ct.IsCancellationRequested) {	
				foundNodes = AssociatedCache.GetFromCache(query);
				// An empty cached list is treated as a miss, but the IsQueryInCache check stops a
				// refetch, so a query that once returned nothing stays empty until DeleteCache.
				if (foundNodes == null || foundNodes.Count == 0) {                    
					if(!ct.IsCancellationRequested && !AssociatedCache.IsQueryInCache(query)) {
						foundNodes = await FetchWsResults(query, ct);
						// Results of a cancelled fetch are not cached, so the next call retries. A
						// null result from a missing connection URL is cached.
						if (!ct.IsCancellationRequested)
							AssociatedCache.AddToCache(query, foundNodes);
					}                    
				}  
			}

			return foundNodes;
		}

		/// <summary>
		/// Calls your backend webservice matching the search criteria.
		/// </summary>
		private static async Task<List<Node>> FetchWsResults(SearchParams query, System.Threading.CancellationToken ct) {
			using(new Footprint(null, "query=", query)) {
				List<Node> appNodes = new List<Node>();

				// check provided query
				if(!query.IsSet || ct.IsCancellationRequested) {
					// An unset query or cancellation yields an empty list, whereas a missing
					// connection URL yields null.
					return appNodes;
				}

				Connection connection = query.Connection;

				String connectionUrl = connection.Url;
				if (!connectionUrl.IsSet())
					return null;

				if(!connectionUrl.EndsWith("/"))
					connectionUrl += "/";

				connectionUrl += query.Service;

				if(query.Role.IsSet())
					AddUrlParameter(ref connectionUrl, "role", query.Role);
				if(query.NodeId.IsSet())
					AddUrlParameter(ref connectionUrl, "nodeid", query.NodeId);
				if(query.Wda.IsSet())
					AddUrlParameter(ref connectionUrl, "wda", query.Wda);
				if(query.Transaction.IsSet())
					AddUrlParameter(ref connectionUrl, "tr", query.Transaction);
				if(query.Url.IsSet()) {
					// Returns before any request is sent when the url uses the javascript: scheme.
					if(query.Url.StartsWith("javascript:")) {
						Log.Warn("Query url scheme 'javascript:' is not supported. Skipping ABAP-WS call!");
						return appNodes;
					}
					AddUrlParameter(ref connectionUrl, "url", query.Url);
				}
				if(query.Expand)
					AddUrlParameter(ref connectionUrl, "expand", "true");

				// ICF NWBC context
				string defaultNWBCContext = null;
				if (connection as NwbcConnection is NwbcConnection con)
				{
					defaultNWBCContext = con.Backend.GetSysParamValue(SystemInfoParamT.DefaultNWBCContext);
				}
				// The context is appended with "&" even when no "?" was added, e.g. when only
				// Expand is false and no criterion set, though IsSet prevents that here.
				connectionUrl += defaultNWBCContext.IsSet() ? "&" + defaultNWBCContext : "";

				// send request
				try {
					Log.Debug("Calling ABAP-WS: ", connectionUrl);
					string response;
					bool isOk;
					using (var responseData = await WebUtil.SendHttpRequestAsync(                        
                        connectionUrl,
                        connection, "GET", false, null, false, 20000,
						useDefaultCookieSettingsAndDnsCredentials: true, supportMultiAuth: false, useHeaderAuth: true,
						ct: ct
					)) {
						isOk = responseData.IsSuccessful;
						response = responseData.ContentString;
					}

					if (isOk && response.IsSet() && !ct.IsCancellationRequested) {
                        XmlDocument xmlDocument = new XmlDocument();
						// A null resolver keeps LoadXml from fetching external entities.
						xmlDocument.XmlResolver = null;
						xmlDocument.LoadXml(response);
						await ParseResult(xmlDocument, connection, appNodes, query.Expand);
					}
				}
				catch (Exception ex) {
					// Unwraps one level so the web exception body can be logged; wex may be null
					// for other exceptions.
					WebException wex = (ex as WebException) ?? (ex.InnerException as WebException); // make sure we don't have a WrapperException
					Log.Warn("Failed to query for associated applications: " + connectionUrl + " (" + (wex ?? ex).Message + ")");
					WebUtil.LogBodyOfWebException(wex);
				}

				return appNodes;
			}
		}

		private static async Task ParseResult(XmlDocument xmlDocument, Connection connection, List<Node> nodes, bool expanded) {
			using (new Footprint()) {
				if(connection == null) {
					Log.Debug("Connection is null, parsing of side panel nodes is not possible");
					return;
				}
				// Only NWBC and FLP connections are parsed; other types return an empty list.
				if(connection.Type != ConnectionType.NWBC && connection.Type != ConnectionType.FLP)
					return;

				try {
					if (expanded) {
						// Relative URLs are prefixed with the HTTPS host only for NwbcConnection;
						// otherwise baseUrl is null and the path stays relative.
						String fullHostUrl = (connection is NwbcConnection) ? connection.Backend.GetSysParamValue(SystemInfoParamT.HttpsHost) : null;
						ParseExpandedNodes(xmlDocument, connection, nodes, fullHostUrl);
					}
					else
						await ParseNodes(xmlDocument, connection, nodes);
				} catch(Exception e) {
					Log.LogException(e, "Failed to parse associated app");
				}
			}
		}

		private static void ParseExpandedNodes(XmlDocument xmlDocument, Connection connection, List<Node> nodes, String baseUrl) {
			XmlNode appNodes = xmlDocument.SelectSingleNode("descendant::NODES");
			// Reassigning only changes the local reference; the caller's list never receives these
			// nodes.
			if(nodes == null)
				nodes = new List<Node>();
			if (appNodes != null) {
				foreach (XmlNode childNode in appNodes.ChildNodes) {
					try {
						XmlNodeList nodeDetails = childNode.ChildNodes;
						CanvasAppType type = CanvasAppType.Undefined;
						String caption = null;
						String url = null;
						String name = null;
						String iconName = null;
						Boolean hidden = false;
						
						foreach(XmlNode childNodeDetail in nodeDetails) {
							switch(childNodeDetail.Name) {
								case "REPORT_TYPE":
									AppType appType = NavigationNode.ParseReportType(childNodeDetail.InnerText);
									type = appType.ToCanvasAppType();
									break;
								case "DESCRIPTION":
									caption = childNodeDetail.InnerText;
									break;
								case "TEXT":
									name = childNodeDetail.InnerText;
									break;
								case "OBJECT_ID":
									iconName = childNodeDetail.InnerText;
									break;
								case "IS_HIDDEN":
									// Only the exact value "X" hides a node.
									hidden = (childNodeDetail.InnerText.IsSet()) ? childNodeDetail.InnerText.Equals("X") : false;
									break;
								case "URL":
									// handle relative urls
									url = (childNodeDetail.InnerText.IsSet() && childNodeDetail.InnerText.StartsWith("/")) ? baseUrl + childNodeDetail.InnerText : childNodeDetail.InnerText;
									break;
							}
						}
						if(!hidden) {
							// DESCRIPTION is read into caption but not passed on; the node gets
							// TEXT as its name.
							MutableNode appNode = new MutableNode(connection, name, iconName, url, type);
							nodes.Add(appNode);
						}
					} catch (Exception e) {
						Log.LogException(e, "Failed to parse associated app node: " + childNode);
					}
				}
			}
		}

		private static async Task ParseNodes(XmlDocument xmlDocument, Connection connection, List<Node> nodes) {
			XmlNode appNodes = xmlDocument.SelectSingleNode("descendant::NODE_IDS");
			if(appNodes!=null) {
				foreach (XmlNode childNode in appNodes.ChildNodes) {
					try {
						String nodeId = childNode.InnerText;
						// Falls back to a lookup by unique id when FindNode finds nothing.
						Node node = await connection.Backend.FindNode(nodeId);
						if(node == null) {
							node = connection.Backend.FindNodeByUniqueId(nodeId);
						}
						if(node != null && node.IsHidden == false)
							nodes.Add(node);
					} catch (Exception e) {
						Log.LogException(e, "Failed to parse associated app node: " + childNode);
					}
				}
			}
		}
	}

	/// <summary>
	/// Helper methods for NWBC search services.
	/// </summary>
	public static class ServiceExtensionMethods {
		
		private static readonly Dictionary<string, StaThread> ServiceToThread = new Dictionary<string, StaThread>();

		/// <summary>
		/// Creates a new backgound thread for the given service.
		/// </summary>
		/// <param name="service"></param>
		/// <returns></returns>
		public static StaThread FetchThread(string service) {
			// One thread per service name is created once and reused for all later calls; the
			// counter only makes names unique.
			lock(ServiceToThread) {
				if (!ServiceToThread.TryGetValue(service, out StaThread thread)) {
					thread = new StaThread(service + "*" + (_nextId++).ToString());
					ServiceToThread[service] = thread;
				}

				return thread;
			}
		}

		private static int _nextId;
	}

	/// <summary>
	/// Helper class to get themes from backend
	/// </summary>
	public static class ThemesService {

		/// <summary>
		/// call the backend service to get backend themes
		/// </summary>
		/// <param name="connection"></param>
		private static async Task<List<BackendTheme>> FetchWsResults(NwbcConnection connection)
		{
			using (new Footprint())
			{
				List<BackendTheme> themeList = new List<BackendTheme>();

				String connectionUrl = connection.Url;
				if (!connectionUrl.EndsWith("/"))
				{
					connectionUrl += "/";
				}
				String servicepath = connection.Backend.GetSysParamValue(SystemInfoParamT.ServiceRemotingPath);

				// Without a remoting path the themes service is unavailable and null is returned
				// instead of a list.
				if (!servicepath.IsSet()) {
					Log.Warn("Failed to query for themes: Get_Themes service is not availabel");
					return null;
				}
				connectionUrl += servicepath;
				// ICF NWBC context
				string defaultNWBCContext = connection.Backend.GetSysParamValue(SystemInfoParamT.DefaultNWBCContext);
				connectionUrl += defaultNWBCContext.IsSet() ? "&" + defaultNWBCContext : "";

				// send request
				try
				{
					Log.Debug("Calling ABAP-WS: ", connectionUrl);
					string response;
					bool isOk;
					// Two minute timeout and no cancellation token, unlike the associated query.
					using (var responseData = await WebUtil.SendHttpRequestAsync(connectionUrl, connection, "GET", false, null,
						false, 120000, useDefaultCookieSettingsAndDnsCredentials: true, supportMultiAuth: false, useHeaderAuth: true))
					{
						isOk = responseData.IsSuccessful;
						response = responseData.ContentString;
					}

					if (isOk && response.IsSet())
					{
						XmlDocument xmlDocument = new XmlDocument();
						xmlDocument.XmlResolver = null; // https://docs.microsoft.com/en-us/dotnet/fundamentals/code-analysis/quality-rules/ca3075
						using(StringReader sr = new StringReader(response))
						using (var reader = XmlReader.Create(sr, new XmlReaderSettings() { DtdProcessing = DtdProcessing.Ignore, ValidationType = ValidationType.None })) {
							xmlDocument.XmlResolver = null;
							xmlDocument.Load(reader);
							ParseResult(xmlDocument, connection, themeList);
						}
					}
				}
				catch (Exception ex)
				{
					WebException wex = (ex as WebException) ?? (ex.InnerException as WebException); // make sure we don't have a WrapperException
					Log.Warn("Failed to query for themes: " + connectionUrl + " (" + (wex ?? ex).Message + ")");
					WebUtil.LogBodyOfWebException(wex);
				}

				// Sorted by name so callers get a stable order; failures still return the sorted,
				// possibly empty list.
				themeList = themeList.OrderBy(o => o.Name).ToList();
				return themeList;
			}
		}
		private static void ParseResult(XmlDocument xmlDocument, NwbcConnection connection, List<BackendTheme> themeList)
		{
			using (new Footprint())
			{
				// Themes are parsed only while the connection is online.
				if (connection == null || connection.Status.State != ConnectionState.Online)
				{
					Log.Debug("Not connected.");
					return;
				}

				if (connection.Type != ConnectionType.NWBC && connection.Type != ConnectionType.FLP)
				{
					return;
				}

				try
				{
					ParseThemes(xmlDocument, connection, themeList);
				}
				catch (Exception e)
				{
					Log.LogException(e, "Failed to parse associated app");
				}
			}
		}

		private static void ParseThemes(XmlDocument xmlDocument, NwbcConnection connection, List<BackendTheme> themeList)
		{
			XmlNode nodes = xmlDocument.SelectSingleNode("descendant::THEMES");
			if (nodes != null)
			{
				foreach (XmlNode childNode in nodes.ChildNodes)
				{
					try
					{
						XmlNodeList details = childNode.ChildNodes;
						String id = null;
						String name = null;
						String url = null;
						foreach (XmlNode childNodeDetail in details)
						{
							switch (childNodeDetail.Name)
							{
								case "ID":
									id = childNodeDetail.InnerText;
									break;
								case "NAME":
									name = childNodeDetail.InnerText;
									break;
								case "URL":
									url = childNodeDetail.InnerText;
									break;
							}
						}
						
						// Themes without a NAME element get the translated custom theme name; an
						// empty NAME is kept as empty.
						if (name == null)
							name = Translation.Get(NwbcTextID.SH_CUSTOM_THEME_NAME);

						BackendTheme appNode = new BackendTheme(id, name, url);
						themeList.Add(appNode);
						
					}
					catch (Exception e)
					{
						Log.LogException(e, "Failed to parse associated app node: " + childNode);
					}
				}
			}
		}

		internal static Task<List<BackendTheme>> GetThemes(NwbcConnection connection)
		{
			var themes = FetchWsResults(connection);
			return themes;
		}
	}
}
