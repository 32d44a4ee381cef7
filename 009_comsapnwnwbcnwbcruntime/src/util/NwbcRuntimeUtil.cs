using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.model.runtime.status.api;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.windowexternal;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using NwbcThemes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Task = com.sap.nw.nwbc.uiutil.api.Task;

namespace com.sap.nw.nwbc.nwbcruntime.util
{
    /// <summary>
    /// A collection of methods used in the SapWebBrowser.xaml.cs *.
    /// </summary>
    public static class NwbcRuntimeUtil
    {
        /// <summary>
        /// refernce definition for the SAP transaction launch pad is ls-lpd.
        /// </summary>
        public const string LpdRef = "sap-lpd";
        /// <summary>
        /// /// refernce definition for the local service navigation object name.
        ///  </summary>
        public const string LsObnRef = "ls-obn";
        /// <summary>
        /// /// refernce definition for the local service navigation object type.
        /// </summary>
        public const string LsIbnRef = "ls-ibn";
        /// <summary>
        /// refernce definition for the transaction name for the local service
        /// </summary>
        public const string LsTrRef = "ls-tr";
        /// <summary>
        /// refernce definition for the navigation service name to be used in local nagivation configuration XMLs.
        /// </summary>
        public const string LsNavRef = "ls-navigation";
        /// <summary>
        /// refernce definition for the object navigation (OBN) service name to be used in local nagivation configuration XMLs.
        /// </summary>
        public const string ObnRef = "obn";
        /// <summary>
        /// reference definition for the transaction PCD
        /// </summary>
        public const string PcdRef = "pcd";
        /// <summary>
        /// refernce definition for roles of the SAP transaction launch pad (LPD) service name to be used in local nagivation configuration XMLs.
        /// </summary>
        public const string RolesRef = "roles";
        /// <summary>
        /// url refernce/key for the WPF C# service map to be created for navigation targets of the transaction launch pad.
        /// </summary>
        public const string WpfServiceMapUrl = "com.sap.nw.nwbc.core.implementation.TabbedBrowsing.ViewModels.ServiceMapViewModel";

        /// <summary>
        /// Get the SAP Sytem information path.
        /// </summary>
        /// <returns></returns>
        public static string SystemInfoPath
        {
            get { return @"~api/GetSystemInfo"; }
        }

        /// <summary>
        /// Show Error Message dialog.
        /// </summary>
        /// <param name="popupTitle"></param>
        /// <param name="message"></param>
        /// <param name="messageType"></param>
        public static void ShowErrorDialog(string popupTitle, string message, int messageType)
        {
            // cannot use RuntimeServices.UiCallbacks.ShowMessageBoxDialog, because we have to use the send/post
            // bsp's show their error message box in the main UI thread and LsApi.LaunchTransaction is executed in the back-ground and not in the UI thread
            // last time we were using IWebBrowser2.NavigateEx and the resoultion of CTS happened in another (foreground) thread
            // to be able to show this kind of error dialogs we need to switch to the main UI thread now because we are currently executing in a background thread
            UI.Thread.BeginRun(new Task((TaskState _, object[] o) =>
            {
                // This lambda runs later on the UI thread, so ShowErrorDialog returns before the
                // dialog is shown.
                using (new Footprint("NwbcRuntime -> LSApi.ResolveAndNavigate: Show Navigation error!"))
                {
                    int res = 0;
                    // The call result is ignored; the dialog is only shown, and nothing waits for
                    // the answer.
                    res = RuntimeServices.UiCallbacks.ShowModalDialog(messageType, popupTitle, message, 1); // 1 = STATUS_OK
                }
            }));
        }

        /// <summary>
        /// Show Error Message dialog with the default message type.
        /// </summary>
        /// <param name="popupTitle"></param>
        /// <param name="message"></param>
        public static void ShowErrorDialog(string popupTitle, string message)
        {
            // Message type 1 is the default that the other overload forwards to ShowModalDialog.
            ShowErrorDialog(popupTitle, message, 1);
        }

        /// <summary>
        /// Refresh Sap Browser Canvas SapBrowser on the Tab.
        /// </summary>
        public static void RefreshSapBrowserCanvas()
        {
            // do not use RuntimeServices.UiCallbacks.Navigate, Reasons below
            // callbackNavigateNotWorking in UC3 use-case showing a dialog without refreshing the browser html content (like Java Script errors missing function etc.)
            // the selected item from the navigation tree was still in selected mode but the content of the browser was not updated, only accessible by mouse over of the tree item
            // lead in the background to potential hangup or missing functionality
            // hangup because the UI logic assumed to be on the navigated target but was in tree view on the wrong item and expecting a new host (URL error)
            // caused by the changed  SAP Cross-Origin restrictions and failed navigation the host and site handling failed and not further navigation was possible because
            // not change of the cross-origin is allowed an in the non working logic the cross-origin was never broken again, only on some work arounds like if the browser was refreshed etc.
            UI.Thread.BeginRun(new Task((TaskState _, object[] o) =>
            {
                using (new Footprint("NwbcRuntime -> Refresh SAP Browser Canvas"))
                {
                    // Posting this to the UI thread means the refresh runs after any dialog that
                    // ShowErrorDialog posted earlier.
                    RuntimeServices.RuntimeContent.RefreshSapBrowserCanvas();
                }
            }));
        }

        /// <summary>
        /// Get Backend connection type.
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static string GetConnectionType(Connection connection)
        {
            // A null connection gives null instead of throwing.
            string connectionType = connection?.Type.ToBackendConnectionType().ToString();

            return connectionType;
        }

        /// <summary>
        /// Get Connection URL.
        /// </summary>
        /// <param name="connection"></param>
        /// <returns></returns>
        public static string GetConnectionUrl(Connection connection)
        {
            string backendUrl = connection?.Url;
            return backendUrl;
        }

        /// <summary>
        /// Chekc if any Special Nodes available based on navigation targets.
        /// </summary>
        /// <param name="location"></param>
        /// <returns>check result > true if special node is available, flase if not and the node client node</returns>
        internal static async Task<KeyValuePair<bool, Node>> CheckForSpecialNodes(string location)
        {
            bool preventHistory = false;

            // The prefix test uses Contains, not StartsWith, so text before the prefix is
            // accepted; Substring below still assumes the prefix sits at the start.
            if (location == null || !location.Contains("ls-navigation://"))
                return new KeyValuePair<bool, Node>(preventHistory, null);

            int indexQestMark = location.IndexOf('?');
            int lenPrefix = "ls-navigation://".Length;
            string uniqueId = location.Substring(startIndex: lenPrefix);
            string uniqueIdWithQstMark = uniqueId;
            if (indexQestMark >= 0)
                uniqueId = location.Substring(lenPrefix, indexQestMark - lenPrefix);

            INodeService nodeResolver = RuntimeServices.Nodes;
            var result = await nodeResolver.FindClientNode(uniqueId);
            preventHistory = result.Key;
            Node clientNode = result.Value;

            // The lookup is retried with the query string kept, because a client node may be
            // registered under its full id.
            if (clientNode == null && uniqueId != uniqueIdWithQstMark)
            {
                result = await nodeResolver.FindClientNode(uniqueIdWithQstMark);
                preventHistory = result.Key;
                clientNode = result.Value;
            }
            // The last fallback looks up a plain node by id, but keeps it only when its URL refers
            // to the launch pad.
            if (clientNode == null)
            {
                Node node = await nodeResolver.FindNodeById(uniqueId);
                if (node != null && node.Url != null && node.Url.Contains(LpdRef))
                {
                    clientNode = node;
                }
            }
            // preventHistory comes from the last FindClientNode call and stays false when the
            // target did not match.
            return new KeyValuePair<bool, Node>(preventHistory, clientNode);
        }

        internal static async Task<string> GetPrefix(NavTargetResolvingRequest requestData)
        {
            KeyValuePair<bool, Node> result = await CheckForSpecialNodes(requestData.NavigationTarget);
            bool history = result.Key;
            Node specialNode = result.Value;
            // A launch-pad node replaces the navigation target with the node URL, which mutates
            // the caller's request.
            if (specialNode != null && specialNode.Url.Contains(LpdRef))
            {
                requestData.NavigationTarget = specialNode.Url;
                return LpdRef;
            }

            string navigationTarget = requestData.NavigationTarget;

            if (navigationTarget == null)
                return string.Empty;

            // Find prefix from target
            int idxOfDoubleDot = navigationTarget.IndexOf(':');
            // For "HTTP:x", the prefix is "http"; a target without ':' gives null, while a null
            // target gives an empty string.
            string navigationTargetPrefix = idxOfDoubleDot >= 0 ? navigationTarget.Substring(0, idxOfDoubleDot).ToLowerInvariant().Trim() : null; ;
            return navigationTargetPrefix;
        }

        /// <summary>
        /// Map PCD (Page Class Definition) 
        /// Guessing the backend icon resource key assuming that the PCD (Page Class Definition) resource id can be used as icon name
        /// in the Nw Browser Client. This can be enhanced if we have a better way to exchange the related icon resource issue during the favorite transport
        /// because the origin host system of the favorite can be different. The eventually PFCG based icon path we should not export but need to be transformed
        /// because different product version might use a different icon names / locations. Same is true for ICM iconrepository based solutions (BSP) which might need a client proxy or similar.
        /// </summary>
        /// <param name="pfcgRelatedIconResourceKey">the PCD (Page Class Definition) resource id for the favorite to export/transport; receives the guessed icon key or the default tab icon name</param>
        /// <returns>true if a corresponding icon key was found locally</returns>
        public static bool TryToGetCorrespondingIconKeyLocally(ref string pfcgRelatedIconResourceKey)
        {
            // WORKAROUND - GuessCorrespondingIconKeyByName
            // problem - WEBGUI URL can have the icon file path but we are not supporting FILE anymore - this is a tech limitation because its not
            //  possible to convert icon file paths always to the icon resource key, for example in case of customer specific ICONS.
            // THis may have to be changed in the near future as it depends on the file naming convention.
            string iconFileName = null;
            string iconResourceKeyByName;

            // For "a/b/ICON16x16.png", the last segment gives "ICON16x16", and removing the size
            // gives "ICON".
            if (pfcgRelatedIconResourceKey.IsSet())
            {
                string[] iconFilesplit = pfcgRelatedIconResourceKey.Split('/');

                if (iconFilesplit.Length != 0)
                {
                    string iconFileNameExt = iconFilesplit[iconFilesplit.Length - 1];
                    iconFileName = iconFileNameExt.Contains(".") ? iconFileNameExt.Substring(0, iconFileNameExt.IndexOf(".")) : iconFileNameExt;
                    // remove the 16x16 from IconFile, icons now have file names "<iconname>16x16.<ext>"
                    iconFileName = iconFileName.Contains("16x16") ? iconFileName.Replace("16x16", "") : iconFileName;
                }
            }

            iconResourceKeyByName = string.Empty;
            // When no file name was found, GetIconResourceKey is called with a null name.
            GetIconResourceKey(iconFileName, ref iconResourceKeyByName, "16x16");
            if (iconResourceKeyByName.IsSet())
            {
                pfcgRelatedIconResourceKey = iconResourceKeyByName;
                return true;
            }
            // On a miss, the ref argument is overwritten with the default tab icon name, or null
            // when no theme manager is set.
            pfcgRelatedIconResourceKey = ThemeManagerFacade.Implementor?.GetApplicationTabIconName();
            return false;
        }

        /// <summary>
        /// Get Icon Resource Key from the Theme Manager.
        /// </summary>
        /// <param name="iconName"></param>
        /// <param name="resourceKey"></param>
        /// <param name="param"></param>
        private static void GetIconResourceKey(string iconName, ref string resourceKey, string param)
        {
            try
            {
                // Any exception from the theme manager is swallowed and the previous resourceKey
                // value is kept.
                resourceKey = ThemeManagerFacade.Implementor?.GetIconResourceKey(iconName, param);
            }
            catch (Exception) { }
        } 

        /// <summary>
        /// Convert String Date to format DateTime.
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public static DateTime StringDateToLongDateTime(string date)
        {
            try
            {
                DateTime longDateTime = DateTime.Parse(date);
                return longDateTime;
            }
            catch (Exception)
            {
                // Unparsable input gives 1 Jan 999 as a sentinel instead of throwing; callers can
                // check for that value.
                return new DateTime(999, 1, 1);
            }
        }

        /// <summary>
        /// Get QuickLaunchIcon Path from [Client settings and User settings] ( Application Tree)
        /// </summary>
        /// <param name="iconPath"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static bool TryToGetIconPathFromSettings(out string iconPath, string id)
        {
            // Setting ids are looked up in lower case, so the lookup ignores the caller's casing.
            if(id.IsSet())
                id = id.ToLowerInvariant();
            // With no active connection, a fixed placeholder string is used as the scope.
            string settingScopeID = RuntimeServices.Connections.ActiveConnection != null ? RuntimeServices.Connections.ActiveConnection.SettingsScope : "no active connection";
            iconPath = Settings.Fetch<string>(id, string.Empty, settingScopeID);
            // The path only counts as found if it also maps to a local icon key; iconPath is still
            // rewritten, even on failure.
            if (iconPath.IsSet() && TryToGetCorrespondingIconKeyLocally(ref iconPath))
            {
                return true; //local icon available
            }
            return false;
        }

        public static AppType GetAppTypeForUrl(string url, Connection connection)
        {
            // A secondary ABAP connection that matches the URL takes precedence over the
            // connection that was passed in.
            AbapSecondaryConnection abapConnection = RuntimeServices.Connections.PrimaryConnection?.FindSecondaryConnectionByUrl(url) as AbapSecondaryConnection;
            connection = abapConnection ?? connection;
            // The connection must not be null here, because it is dereferenced without a check.
            string uiFlavorString = connection.Backend.GetSysParamValue(SystemInfoParamT.UI_FLAVOR);

            // The && binds tighter than ||, so the UI flavor only counts when it is present; the
            // two webgui paths match on their own.
            return uiFlavorString != null && url.Contains(uiFlavorString) || url.Contains(@"/webgui/") || url.Contains(@"/webgui;")
                ? AppType.WEBGUI_BIZARRE_CONTAINER
                : AppType.WEBGUI_CLASSIC;
        }

        /// <summary>
        /// Check if sap menu is valid (used in metadata call back).
        /// </summary>
        /// <param name="sapMenuAsStream"></param>
        /// <returns></returns>
        public static bool IsSapMenuValid(Stream sapMenuAsStream)
        {
            // Rewinding first lets a stream that has already been read be parsed; the stream is
            // left at its end afterwards.
            SetStreamToBegin(sapMenuAsStream);
            XElement xElementResponseBody = XElement.Load(sapMenuAsStream);
            var responseMenuInfoElement = xElementResponseBody.Descendants("SAP_MENU_INFO");
            if (responseMenuInfoElement.Any())
            {
                var answerCachableElement = responseMenuInfoElement.Elements("ANSWER_CACHABLE");
                // Only the first ANSWER_CACHABLE element counts, and it must be exactly "X".
                if (answerCachableElement.Any() && answerCachableElement.First().Value.Equals("X"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Check if sap menu is valid (used in metadata call back).--New Method
        /// InvokeGetMetadataResponse object may contain either sapMenu content(string) or Stream content(System.IO.Stream)
        /// type casting is required to to process further logic with using XElement
        /// </summary>
        /// <param name="sapMenuContent"></param>
        /// <returns></returns>
        public static bool IsSapMenuValid(object sapMenuContent)
        {
            XElement xElementResponseBody = null;
            if (sapMenuContent is System.IO.Stream)
            {
                SetStreamToBegin(sapMenuContent as System.IO.Stream);
                xElementResponseBody = XElement.Load(sapMenuContent as System.IO.Stream);
            }
            else
                xElementResponseBody = XElement.Load(GenerateStreamFromString(sapMenuContent as string));

            var responseMenuInfoElement = xElementResponseBody.Descendants("SAP_MENU_INFO");
            if (responseMenuInfoElement.Any())
            {
                var answerCachableElement = responseMenuInfoElement.Elements("ANSWER_CACHABLE");
                if (answerCachableElement.Any() && answerCachableElement.First().Value.Equals("X"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Refresh the Sap Browser Window and then show a message to the user.
        /// </summary>
        /// <param name="textId"></param>
        /// <param name="titleTextId"></param>
        /// <param name="needRefresh"></param>
        /// <param name="messageType"></param>
        public static void ShowMessageAndRefresh(NwbcTextID textId, NwbcTextID titleTextId, bool needRefresh, int messageType)
        {
            string title = Translation.Get(titleTextId);
            string message = Translation.Get(textId);
            ShowErrorDialog(title, message, messageType);
            if (needRefresh)
                RefreshSapBrowserCanvas();
        }

        /// <summary>
        /// Get Stream of the passed data.
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static Stream GenerateStreamFromString(string s)
        {
            MemoryStream stream = new MemoryStream();
            try
            {
                // The writer is not disposed, because disposing it would close the stream that is
                // returned.
                StreamWriter writer = new StreamWriter(stream);
                writer.Write(s);
                writer.Flush();
                // Rewinding lets XElement.Load read from the start; on failure, a partly written
                // stream is still returned.
                stream.Position = 0;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "NwbcRuntimeUtil: GenerateStreamFromString");
            }
            return stream;
        }

        /// <summary>
        /// Check if User Menu from SAP transaction in empty.
        /// </summary>
        /// <param name="userMenuTree"></param>
        /// <returns></returns>
        public static bool IsUserMenuEmpty(string userMenuTree, ref bool xmlIsInvalid)
        {
            try
            {
                if (!userMenuTree.IsSet())
                {
                    // An empty or unset tree counts as not empty, with the XML still marked valid.
                    return false;
                }

                XElement xelementResponseBody = XElement.Load(GenerateStreamFromString(userMenuTree));
                var responseMenuInfoElement = xelementResponseBody.Descendants("USER_MENU");
                // A document without any USER_MENU element counts as empty.
                if (!responseMenuInfoElement.Any())
                {
                    return true;
                }

                var userMenuInfoElements = responseMenuInfoElement.Elements("USER_MENU_INFO");
                if (userMenuInfoElements.Any())
                {
                    var menuEmptyElements = userMenuInfoElements.Elements("MENU_EMPTY");
                    // Either the MENU_EMPTY flag or the USER_MENU_EMPTY flag set to "X" marks the
                    // menu as empty.
                    if (menuEmptyElements.Any() && menuEmptyElements.First().Value.Equals("X"))
                        return true;

                    var userMenuEmptyElements = userMenuInfoElements.Elements("USER_MENU_EMPTY");
                    if (userMenuEmptyElements.Any() && userMenuEmptyElements.First().Value.Equals("X"))
                        return true;
                }

                return false;
            }
            catch (XmlException ex)
            {
                xmlIsInvalid = true;
                Log.Warn(ex, "IsUserMenuEmpty: Not possible to verify whether menu is empty");
                return false;
            }
        }

        /// <summary>
        /// check if user menu from SAP transaction in empty.
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="xmlIsInvalid"></param>
        /// <returns></returns>
        public static bool IsUserMenuEmpty(Stream stream, ref bool xmlIsInvalid)
        {
            try
            {
                if (stream != null)
                    SetStreamToBegin(stream);
                // A null stream is passed to Load anyway.
                XElement xelementResponseBody = XElement.Load(stream);
                var responseMenuInfoElement = xelementResponseBody.Descendants("USER_MENU");
                if (!responseMenuInfoElement.Any())
                {
                    // Every return path rewinds the stream, so the caller can parse it again.
                    SetStreamToBegin(stream);
                    return true;
                }

                var userMenuInfoElements = responseMenuInfoElement.Elements("USER_MENU_INFO");
                if (userMenuInfoElements.Any())
                {
                    var menuEmptyElements = userMenuInfoElements.Elements("MENU_EMPTY");
                    if (menuEmptyElements.Any() && menuEmptyElements.First().Value.Equals("X"))
                    {
                        SetStreamToBegin(stream);
                        return true;
                    }

                    var userMenuEmptyElements = userMenuInfoElements.Elements("USER_MENU_EMPTY");
                    if (userMenuEmptyElements.Any() && userMenuEmptyElements.First().Value.Equals("X"))
                    {
                        SetStreamToBegin(stream);
                        return true;
                    }
                }

                SetStreamToBegin(stream);
                return false;
            }
            catch (XmlException ex)
            {
                xmlIsInvalid = true;
                Log.Warn(ex, "IsUserMenuEmpty: Not possible to verify whether menu is empty");
                SetStreamToBegin(stream);
                return false;
            }
        }

        /// <summary>
        /// Set stream position to begin, so the remaining data can be read from the beginning.
        /// </summary>
        /// <param name="stream"></param>
        public static void SetStreamToBegin(Stream stream)
        {
            if (stream != null)
                stream.Position = 0;
        }

        /// <summary>
        /// Creates the request data for further transaction processing from a given navigation path.
        /// </summary>
        /// <returns></returns>
        public static NavigationResolvingRequest CreateNavRequestData(object winName, string target, object postBodyObj, EpcmNavMode epcmNavMode, object context, object history, object targetTitle, object winFeatures, NavigationResolvingRequest navRequestData, Session session)
        {
            if (target.StartsWith(@"OBN://"))
            {
                string instName;
                string query = null;
                // history1 is never assigned, so the OBN request always gets null history.
                string history1 = null;
                // Only the text between the first two '?' becomes the query; anything after a
                // second '?' is dropped.
                if (target.Contains("?"))
                {
                    string[] obnSplitInternalService = target.Split('?');
                    instName = obnSplitInternalService[0];
                    query = obnSplitInternalService[1];
                }
                else
                {
                    instName = target;
                }

                string[] obnSplit = instName.Split('/');

                // With exactly five segments, for example "OBN:", "", "a=X", "b=Y", "c=Z", each
                // key=value becomes its value; a segment without '=' becomes "".
                if (obnSplit.Length == 5)
                {
                    for (int i = 0; i < obnSplit.Length; i++)
                    {
                        if (string.IsNullOrEmpty(obnSplit[i]))
                            continue;
                        int idx = obnSplit[i].IndexOf('=');
                        obnSplit[i] = idx > 0 ? obnSplit[i].Substring(idx + 1) : "";
                    }

                    String postBody = query == null
                            ? null
                            : query;
                    navRequestData =
                            (NavigationResolvingRequest)new OBNResolvingRequest(
                                    obnSplit[3],
                                    obnSplit[2],
                                    postBody,
                                    obnSplit[4],
                                    postBodyObj,
                                    history1,
                                    LsapiNavMode.NAV_BROWSER,
                                    session);
                }
            }
            else
            {
                navRequestData =
                        (NavigationResolvingRequest)new NavTargetResolvingRequest(
                                target,
                                epcmNavMode.ToLsapiNavMode(),
                                context,
                                history,
                                postBodyObj,
                                url: null,
                                session: session,
                                targetTitle: targetTitle,
                                winFeatures: winFeatures,
                                winName: winName);
            }
            return navRequestData;
        }

        /// <summary>
        /// Get Host by Url.
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="host"></param>
        /// <returns></returns>
        public static Uri GetHostByUrl(Connection connection, out string host)
        {
            host = null;
            if (connection != null)
            {
                try
                {
                    var uri = new Uri(connection.Url);
                    host = uri.Scheme + @"://" + uri.Host + ":" + uri.Port;
                    return uri;
                }
                catch (Exception e)
                {
                    // An invalid URL is logged and gives null with host null, so it does not
                    // throw.
                    Log.LogException(e, @"Not possible to get host for connection : " + connection);
                }
            }

            return null;
        }

        /// <summary>
        /// This method calls another method if the 'used metadata call back method- InvokeGetMetadataResponse' object contains Stream or string content.
        /// </summary>
        /// <param name="responseUserMenuTree"></param>
        /// <param name="isXmlInvalid"></param>
        /// <returns></returns>
        public static bool IsUserMenuEmpty(object responseUserMenuTree, ref bool isXmlInvalid)
        {
            // Any non-string object, including null, is routed to the stream overload.
            if (responseUserMenuTree is string)
                return IsUserMenuEmpty(responseUserMenuTree as string, ref isXmlInvalid);
            else
                return IsUserMenuEmpty(responseUserMenuTree as Stream, ref isXmlInvalid);
        }
    }
}
