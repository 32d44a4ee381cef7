/*
 * Exposes a COM dual-interface object that lets a page hosted in the shell open or close session
 * tabs, start transactions, and read the menu tree, user details and session id. Each public entry
 * point first logs the call with the caller's scope and the active connection's URL, then runs a
 * reading or navigation check before it acts. Navigation goes either through the held LShapeApi or
 * through the session connection's backend. Menu data is gathered on the UI thread and handed back
 * through a script callback. Menu and user data come back as script text built from single-quoted
 * literals escaped by EncodeJs.
 */
using System;
using System.Text;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.session;
using com.sap.nw.nwbc.nwbcruntime.util;
using com.sap.nw.nwbc.uiutil;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.nwbcruntime.core;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.nwbcruntime.windowexternal
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class InternalApi : IInternalApi, IDisposable
    {
        /// <summary>
        /// Bit flags that decide which groups of calls an instance accepts. All sets the low 28
        /// bits, so it includes every defined flag.
        /// </summary>
        [Flags]
        enum Features
        {
            None = 0,
            Reading = 1,
            Navigation = 2,
            Others = 4,

            All = 0x0FFFFFFF
        }

        private LShapeApi _lsapi;
        private SapSession _sapSession;

        /// <summary>
        /// Shared by all instances and raised with Interlocked.Increment, so constructions on
        /// different threads still get distinct numbers. The number is used only by ToString.
        /// </summary>
        [ComVisible(false)]
        private static int _instanceCounter = 0;
        [ComVisible(false)]
        private readonly int _instanceNumber;
        [ComVisible(false)]
        private readonly Features _features;

        /// <summary>
        /// Both references are kept until Dispose. _features is readonly and set to All here, so
        /// the flag tests in the Check methods pass for every instance built through this
        /// constructor.
        /// </summary>
        public InternalApi(LShapeApi lsapi, SapSession sapSession)
        {
            _instanceNumber = Interlocked.Increment(ref _instanceCounter);
            this._lsapi = lsapi;
            this._sapSession = sapSession;
            this._features = Features.All;
        }
        /// <summary>
        /// Drops both references. After this, sessionID returns null, while the other calls that
        /// use _lsapi or _sapSession need those fields to be set.
        /// </summary>
        [ComVisible(false)]
        public void Dispose()
        {
            _lsapi = null;
            _sapSession = null;
        }

        /// <summary>
        /// The active connection's URL, or null when no connection is active. It serves only as
        /// context for the call log.
        /// </summary>
        [ComVisible(false)]
        private string CurrentUrl
        {
            get
            {
                com.sap.nw.nwbc.model.runtime.Connection connection = com.sap.nw.nwbc.model.runtime.RuntimeServices.Connections.ActiveConnection;
                if (connection != null)
                    return connection.Url;
                else
                    return null;
            }
        }

        /// <summary>
        /// NoInlining keeps this method as its own stack frame around the Scope.Current call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [ComVisible(false)]
        private string GetScope()
        {
            return Scope.Current();
        }

        public override string ToString()
        {
            return "InternalApi#" + _instanceNumber;
        }

        /// <summary>
        /// Runs the shared usability check first, then the feature-bit test. Either one throws
        /// rather than returning a result.
        /// </summary>
        [ComVisible(false)]
        private void CheckReadingAllowed()
        {
            WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
            if ((_features & Features.Reading) == Features.None)
                throw new UnauthorizedAccessException("Eventing is not supported by this instance");
        }

        [ComVisible(false)]
        private void CheckNavigationAllowed()
        {
            WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
            if ((_features & Features.Navigation) == Features.None)
                throw new UnauthorizedAccessException("Navigation is not supported by this instance");
        }

        /// <summary>
        /// The integer window mode is cast directly to EpcmNavMode and then mapped to the LShapeApi
        /// mode. No range check happens before that mapping.
        /// </summary>
        public void openSessionTab(String title, String url, String sessionId = null, int windowMode = 1)
        {
            using (new Footprint(new object[] { null, "title=", title, ", url=", url, ", windowMode=", windowMode, ", sessionId=", sessionId }))
            {
                ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
                CheckNavigationAllowed();

                EpcmNavMode epcmnavmode = (EpcmNavMode)windowMode;
                // We ignore an explicitly defined SessionID because multiple instances of the same service do virtually not make sense
                _lsapi.doNavigateEPCM(url, epcmnavmode.ToLsapiNavMode(), null, null, null, title);
            }
        }

        /// <summary>
        /// Closes the session through the held LShapeApi. Only the navigation check guards the
        /// call.
        /// </summary>
        public void closeCurrentSessionTab()
        {
            using (new Footprint())
            {
                ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
                CheckNavigationAllowed();
                _lsapi.closeSession();
            }
        }

        /// <summary>
        /// Always returns null, because the menu script reaches the caller asynchronously through
        /// the success callback. If no success callback is given, the method returns before any
        /// work is queued.
        /// </summary>
        public string getMenuTree(String parentalObjectId = null, object success = null, object error = null)
        {
            using (new Footprint(new object[] { null, "parentalObjectId=", parentalObjectId }))
            {
                ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
                CheckReadingAllowed();
                if (success == null)
                {
                    Log.Verbose("InternalApi.getMenuTree returns null, because success callback is not defined");
                    return null;
                }

                // The work is queued on the UI thread and not awaited, so this method returns
                // before the menu is built. The script starts with a menus object declaration, and
                // one assignment per node is appended to it.
                UI.Thread.BeginRun(async delegate(TaskState state, object[] p)
                {
                    try
                    {
                        string menu = "var menus={};\n";
                        NwbcConnection con = RuntimeServices.Connections.ActiveConnection as NwbcConnection;
                        // With no active NwbcConnection, neither callback is invoked.
                        if (con != null)
                        {
                            var model = con.Backend;
                            // Without an id, the output holds the root and all of its descendants,
                            // depth first. With an id, it holds only that node's direct children,
                            // not the node itself.
                            if (!parentalObjectId.IsSet())
                            {
                                com.sap.nw.nwbc.model.node.Node root = model?.Root;
                                menu += await this.GetNodeJSON(root, true);
                            }
                            else
                            {
                                com.sap.nw.nwbc.model.node.Node parent = model.FindNodeByUniqueId(parentalObjectId);
                                menu += await this.GetChildJSON(parent, false);
                            }

                            // The callback receives a one-element array that holds the whole
                            // script text.
                            AsyncHelper.InvokeCallback(success, new string[] { menu }, _sapSession.ScriptHandler, _sapSession.ScriptExecutor);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception from the tree walk or the success callback goes to the
                        // error callback.
                        Log.Error("InternalApi.getMenuTree fails when callíng internal api method: ", e.Message);
                        AsyncHelper.ErrorHandler(e, error, _sapSession.ScriptHandler, _sapSession.ScriptExecutor);
                    }
                });

                return null;
            }
        }

        /// <summary>
        /// Escapes a string for the single-quoted literals built by GetNodeJSON and getUserInfo. s
        /// must not be null, because its Length is read first. Example: "a&lt;b" followed by a
        /// newline becomes a&amp;lt;b\n, with a literal backslash and n.
        /// </summary>
        private static string EncodeJs(String s)
        {
            int len = s.Length;
            var sb = new StringBuilder(len);
            string r = "";

            for (int i = 0; i < len; i++)
            {
                switch (s[i])
                {
                    // Backslashes and line breaks become script escapes. Quotes and markup become
                    // entity text, so the page sees the entity text unless it decodes it itself.
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\u2028': sb.Append("\\u2028"); break;
                    case '\u2029': sb.Append("\\u2029"); break;
                    case '\"': sb.Append("&quot;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '\'': sb.Append("&#145;"); break;
                    case '&': sb.Append("&amp;"); break;
                    default: sb.Append(s[i]); break;
                }
            }
            r = sb.ToString();
            return r;
        }

        // Warning: according to best practices this should be avoided at all,
        // but existing CP/Fiori code is based on this JSON approach.
        private async Task<String> GetNodeJSON(com.sap.nw.nwbc.model.node.Node node, bool bRecursive)
        {
            // A null node contributes nothing, which also covers a model with no root.
            if (node == null)
                return "";
            // Emits one statement per node, keyed by its Id, e.g.
            // menus['N1']={OBJECT_ID:'N1',TEXT:'Home',...}. Each later append closes the quote the
            // previous one opened. When the script runs, a repeated Id overwrites the earlier
            // entry.
            String strScript = "menus['" + EncodeJs(node.Id) + "']={";
            strScript += "OBJECT_ID:'" + EncodeJs(node.Id);
            strScript += "',TEXT:'" + EncodeJs(node.DisplayName);
            // PARENT_ID is left out for a node without a parent, such as the root.
            if (node.Parent != null)
                strScript += "',PARENT_ID:'" + EncodeJs(node.Parent.Id);
            strScript += "',URL:'" + EncodeJs(node.Url);
            // A hidden node is encoded as 'X', a visible one as an empty string.
            strScript += "',IS_HIDDEN:'" + (node.IsHidden ? "X" : "");
            strScript += "',DESCRIPTION:'" + EncodeJs(node.Description);
            strScript += "',ICON:'" + EncodeJs(node.IconUris.BestValidIconUrl);
            strScript += "',SERVICE_MAP_ICON:'" + EncodeJs(node.ServiceMapIconURL);
            strScript += "'};\n";
            // Children follow their parent in the output, which gives a depth-first pre-order
            // listing.
            if (bRecursive)
                strScript += await this.GetChildJSON(node, true);
            return strScript;
        }

        // Warning: according to best practices this should be avoided at all,
        // but existing CP/Fiori code is based on this JSON approach.
        private async Task<string> GetChildJSON(com.sap.nw.nwbc.model.node.Node node, bool bRecursive)
        {
            if (node == null)
                return "";
            String strScript = "";
            // Children are awaited one at a time, in the order GetChildren returns them, and their
            // text is concatenated in that order.
            foreach (com.sap.nw.nwbc.model.node.Node subnode in await node.GetChildren())
            {
                strScript += await this.GetNodeJSON(subnode, bRecursive);
            }

            return strScript;
        }

        /// <summary>
        /// Returns script text, not an object. The text declares userInfo with name, user, surname,
        /// fullName, email, protocol, host, port, client and language fields.
        /// </summary>
        public string getUserInfo()
        {
            using (new Footprint())
            {
                ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
                CheckReadingAllowed();
                Connection nc = RuntimeServices.Connections.ActiveConnection;
                String strScript = "var userInfo={\n";
                // With no active connection, only the opening and closing text are emitted.
                if (nc != null)
                {
                    // Warning: according to best practices this should be avoided at all,
                    // but existing CP/Fiori code is based on this JSON approach.
                    strScript += "name:'" + EncodeJs(nc.Name);
                    strScript += "' ,user:'" + EncodeJs(nc.CurrentUser);
                    strScript += "' ,surname:'" + EncodeJs(nc.Backend.GetSysParamValue(SystemInfoParamT.USER_LAST_NAME));
                    strScript += "' ,fullName:'" + EncodeJs(nc.Backend.GetSysParamValue(SystemInfoParamT.USER_NAME));
                    strScript += "' ,email:'" + EncodeJs(nc.Backend.GetSysParamValue(SystemInfoParamT.EMAIL_ADDRESS));
                    strScript += "' ,protocol:'" + EncodeJs(nc.Backend.GetSysParamValue(SystemInfoParamT.PROTOCOL));
                    string host = nc.Backend.GetSysParamValue(SystemInfoParamT.HOST_NAME);
                    // A host value that contains "http" and parses as an absolute URI is cut down
                    // to its host name, which drops the scheme, port and path.
                    if (host.Contains("http") && Uri.IsWellFormedUriString(host, UriKind.Absolute))
                    {
                        host = new Uri(host).Host;
                    }
                    strScript += "' ,host:'" + EncodeJs(host); // different for Backend & other Frames, not so important
                    strScript += "' ,port:'" + EncodeJs(nc.Backend.GetSysParamValue(SystemInfoParamT.PORT));
                    strScript += "' ,client:'" + nc.Backend.GetSysParamValue(SystemInfoParamT.CLIENT);
                    strScript += "' ,language:'" + EncodeJs(nc.Backend.GetSysParamValue(SystemInfoParamT.LOGON_LANGUAGE));
                }
                strScript += "'};\n";
                return strScript;
            }
        }

        /// <summary>
        /// Builds a transaction URL from tcode and optional target details, then resolves and
        /// navigates through the backend of the session's connection.
        /// </summary>
        public async System.Threading.Tasks.Task startTransaction(String tcode, EpcmNavMode mode, String client = null, String server = null, String serviceNo = null, String systemId = null)
        {
            using (new Footprint(new object[] { null, "tcode=", tcode, "server=", server, "serviceNo=", serviceNo, "systemId=", systemId, "client=", client, ", mode=", mode }))
            {
                ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
                CheckNavigationAllowed();

                Connection connection = _sapSession.Connection;
                char[] seps = { '?', ' ' };
                // Splits at the first '?' or space into the transaction and its parameters. For
                // example, "VA01 X=1" gives "VA01" and "X=1", and a bare "VA01" gives empty
                // parameters. Empty pieces are dropped, so for an empty tcode the array is empty
                // and tcode itself is used.
                string[] substr = tcode.Split(seps, 2, StringSplitOptions.RemoveEmptyEntries);
                string transactionParam = substr.Length > 0 ? substr[0] : tcode;
                string decodedParams = substr.Length > 1 ? substr[1] : "";

                string url;
                // A server takes precedence: it produces a remote URL that also uses serviceNo,
                // systemId and client. Otherwise, a client alone, or no target at all, selects one
                // of the local URL builders.
                if (!string.IsNullOrEmpty(server))
                {
                    url = UrlTools.CreateNewRemoteUrl(connection, server, serviceNo,
                                                                  systemId, client, transactionParam, decodedParams).Url;
                }
                else if (!string.IsNullOrEmpty(client))
                {
                    url = UrlTools.CreateNewUrl(connection, client, transactionParam, decodedParams).Url;
                }
                else
                {
                    url = UrlTools.CreateNewUrl(connection, transactionParam, decodedParams).Url;
                }

                // Embedded is the default. Exclusive mode is used only when it is requested and
                // IsDirty returns false.
                LsapiNavMode navMode = LsapiNavMode.EPCM_NAVMODE_EMBEDDED;
                if (mode == EpcmNavMode.EPCM_NAVMODE_EXCLUSIVE && !await this._sapSession.IsDirty())
                {
                    navMode = LsapiNavMode.EPCM_NAVMODE_EXCLUSIVE;
                }

                // Repeated after the await, so a change in usability while IsDirty was pending is
                // caught before navigating.
                CheckNavigationAllowed();

                var navRequestData = new NavTargetResolvingRequest(url, navMode, null, null, null, null, this._sapSession, null, null, null, null, null, null);
                connection.Backend.ResolveAndNavigate(navRequestData);
            }
        }

        /// <summary>
        /// Logs the call and runs the reading check, then always throws NotSupportedException.
        /// </summary>
        public string getServiceMap(String sessionId)
        {
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            CheckReadingAllowed();
            throw new NotSupportedException("getServiceMap is not supported");
        }

        /// <summary>
        /// Uses the same tcode split as startTransaction but always calls the connection's default
        /// URL builder, with no client or server choice. The window mode is handled as in
        /// openSessionTab.
        /// </summary>
        public void openSessionTabByTCode(String title, String tcode, int windowMode = 1)
        {
            using (new Footprint(new object[] { null, "title=", title, ", tcode=", tcode, ", windowMode=", windowMode }))
            {
                ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
                CheckNavigationAllowed();

                NwbcConnection conn = _sapSession.Connection as NwbcConnection;
                char[] seps = { '?', ' ' };
                string[] substr = tcode.Split(seps, 2, StringSplitOptions.RemoveEmptyEntries);
                string url = UrlTools.CreateNewUrl(conn, substr.Length > 0 ? substr[0] : tcode,
                                                         substr.Length > 1 ? substr[1] : "").Url;

                EpcmNavMode epcmnavmode = (EpcmNavMode)windowMode;
                _lsapi.doNavigateEPCM(url, epcmnavmode.ToLsapiNavMode(), null, null, null, title);
            }
        }

        /// <summary>
        /// Returns a fixed placeholder and, unlike the other members, writes no call log.
        /// </summary>
        public string canvasTitle
        {
            get
            {
                CheckReadingAllowed();
                return "[NULL]";
            }
        }

        /// <summary>
        /// Returns null once Dispose has cleared the session.
        /// </summary>
        public string sessionID
        {
            get
            {
                ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
                CheckReadingAllowed();
                return _sapSession != null ? _sapSession.Id.ToString() : null;
            }
        }

        /// <summary>
        /// A constant value that passes neither the reading check nor the navigation check.
        /// </summary>
        public string version
        {
            get
            {
                ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
                return "1.0";
            }
        }
    }
}
