/*
 * Queries an ABAP backend over HTTP for transactions, Web Dynpro applications and FPM saved
 * searches that match a type-ahead string, and turns the XML answer into AbapNodes.
 * MatchAbapTransactions builds the URL from connection and backend parameters, spaces requests at
 * least 200 ms apart and sends a GET. At backend patch level 94 or higher it parses the answer
 * with ParseFuzzySearchWebService and falls back to ParseAbapTransactionWebService for the older
 * layout; below that level it uses only the older parser. The result is kept as static last-query
 * state, which CanReuseLastQuery can hand back for a longer query on the same connection.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.util;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.nwbcruntime.search
{
    public static class TransactionWebservice
    {
        /// <summary>
        /// Time of the previous request; only DelayRequest reads or writes it.
        /// </summary>
        private static DateTime _lastRequest = DateTime.MinValue;

        public static AbapNodes LastQuery => __lastAbapQuery;

        /// <summary>
        /// Cached result of the latest MatchAbapTransactions call, stamped with its Query and
        /// Connection. It starts as an empty AbapNodes, so LastQuery is non-null from the start.
        /// </summary>
        private static volatile AbapNodes __lastAbapQuery = new AbapNodes();

        /// <summary>
        /// Placeholders in the fuzzy-format URL templates, replaced by each item's T1 and T2
        /// values.
        /// </summary>
        private const string Token1 = @"@T1@";
        private const string Token2 = @"@T2@";
        /// <summary>
        /// APPTYPE values in the fuzzy format; they are also the element names under which each
        /// type's URL template arrives.
        /// </summary>
        private const string WdaAppType = @"WDA";
        private const string FpmAppType = @"FPM";
        private const string TraAppType = @"TRA";
        /// <summary>
        /// Element names of the Web Dynpro and FPM sections in the older format.
        /// </summary>
        private const string WEB_DYNPRO_ABAPS = "WEB_DYNPRO_ABAPS";
        private const string FPM_SAVED_SEARCHES = "FPM_SAVED_SEARCHES";

        private static bool CanReuseLastQuery(string newQuery, Connection connection)
        {
            // A query for which IsSet is false is never answered from the cache.
            if (!newQuery.IsSet())
                return false;

            // Can reuse the last result if it was not truncated (!HasMoreItems)
            //  at prefixes and had at least one result beginning with the same prefix
            if (!__lastAbapQuery.HasMoreItems && newQuery.StartsWith(__lastAbapQuery.Query) && __lastAbapQuery.Connection.Equals(connection))
            {
                // Reuse needs one cached transaction code that starts with the new query, ignoring
                // case. For example, with cached query "va" holding VA01, the query "va0" is
                // reused. The whole cached list is returned, not a filtered one.
                foreach (var transaction in __lastAbapQuery)
                {
                    var node = transaction as AbapTransactionNode;
                    if (node == null)
                        continue;
                    string transactionCode = node.TransactionCode;
                    if (transactionCode != null && transactionCode.ToLowerInvariant().StartsWith(newQuery.ToLowerInvariant()))
                        return true;
                }
            }
            return false;
        }

        private static void DelayRequest()
        {
            // Waits out whatever remains of 200 ms since the previous request. If that request
            // went out 50 ms ago the thread sleeps 150 ms; if it went out 300 ms ago there is no
            // sleep.
            TimeSpan delay = TimeSpan.FromMilliseconds(200) - (DateTime.Now - _lastRequest);
            if (delay > TimeSpan.Zero)
                System.Threading.Thread.Sleep(delay);
            // Stamped after the wait, so the next call measures from the moment this request was
            // let through.
            _lastRequest = DateTime.Now;
        }

        public async static Task<AbapNodes> MatchAbapTransactions(string query, Connection connection, CancellationToken ct)
        {
            using (new Footprint(null, "query=", query))
            {
                // Only non-fuzzy results are reused; after a fuzzy result every query triggers a
                // new request.
                if (LastQuery != null && !LastQuery.FuzzySearchResulst)
                {
                    if (TransactionWebservice.CanReuseLastQuery(query, connection))
                        return TransactionWebservice.LastQuery;
                }

                AbapNodes AbapTNodes = new AbapNodes();

                // Queries of zero or one character, and a null connection, return an empty list
                // before any request is sent. Unlike the later exits, they leave the cached last
                // query unchanged.
                if (query == null || query.Length <= 1 || connection == null)
                    return AbapTNodes;

                string connectionUrl = connection.Url;
                // Ensures a slash sits between the base URL and the path appended next.
                if (!connectionUrl.EndsWith("/")) connectionUrl += "/";

                try
                {
                    string siEntryTransaction = null;
                    string urlFullSearch = null;

                    var nwbcConnection = connection as NwbcConnection;
                    if (nwbcConnection != null)
                    {
                        siEntryTransaction = nwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.entry_transactions);
                        urlFullSearch = nwbcConnection.Backend.GetSysParamValue(SystemInfoParamT.goto_full_search_url);
                    }
                    // The backend can name its own search endpoint; otherwise the default
                    // ~api/GetQueriedApplications path is used.
                    if (urlFullSearch.IsSet())
                    {
                        connectionUrl += urlFullSearch;
                    }
                    else
                    {
                        connectionUrl += "~api/GetQueriedApplications";
                    }
                    // The query is wrapped in asterisks, so "va" is sent as "*va*".
                    BaseUrlUtil.AddOrReplaceUrlParameter(ref connectionUrl, "query", "*" + query + "*");
                    // Patch level 94 or higher adds the raw query and connection-type parameters,
                    // and it also picks which parser reads the answer below.
                    var patchLevelSufficient = connection.Backend.SystemInfo.Configuration.PatchLevel >= 94;
                    if (patchLevelSufficient)
                    {
                        BaseUrlUtil.AddOrReplaceUrlParameter(ref connectionUrl, "query_raw", query);
                        var secondaryConnection = connection as AbapSecondaryConnection;
                        bool startedInRunningFlp = (secondaryConnection?.StartingAppType == CanvasAppType.FioriFormsWithinRunningFlp);
                        // The FLP version is sent only for a secondary connection started inside a
                        // running Fiori launchpad, only when the active connection is not an
                        // NwbcConnection, and only if a version is known.
                        if (startedInRunningFlp && !(RuntimeServices.Connections.ActiveConnection is NwbcConnection))
                        {
                            string currentFlpVersion = RuntimeServices.Fiori.CurrentFlpVersion?.ToString();
                            if (currentFlpVersion.IsSet())
                            {
                                BaseUrlUtil.AddOrReplaceUrlParameter(ref connectionUrl, "sap-flp-version", currentFlpVersion);
                            }
                        }
                        string siConnectionType = NwbcRuntimeUtil.GetConnectionType(RuntimeServices.Connections.ActiveConnection);
                        BaseUrlUtil.AddOrReplaceUrlParameter(ref connectionUrl, "sap-nwbc-connection-type", siConnectionType);
                    }
                    // The entry-transactions value is appended as raw query text after an
                    // ampersand, not through AddOrReplaceUrlParameter.
                    connectionUrl += (siEntryTransaction.IsSet() ? "&" + siEntryTransaction : "");
                    // sap-client is added only for secondary connections; nwbcConnection is null
                    // for other connection types, and the is test fails on null.
                    if (nwbcConnection is AbapSecondaryConnection)
                    {
                        BaseUrlUtil.AddOrReplaceUrlParameter(ref connectionUrl, "sap-client", nwbcConnection.Client);
                    }

                    // add language to connectionURL
                    if (nwbcConnection != null && nwbcConnection.Language.IsSet())
                        BaseUrlUtil.AddOrReplaceUrlParameter(ref connectionUrl, "sap-language", nwbcConnection.Language);

                    // Blocks the calling thread until the 200 ms spacing is met.
                    TransactionWebservice.DelayRequest();

                    Log.Debug("Calling ABAP-WS: ", connectionUrl);
                    var responseData = await WebUtil.SendHttpRequestAsync(
                        connectionUrl, connection, "GET", false, null, false, 120000, true, false, true, true, ct);
                    string contentString = null;
                    bool isSuccessful = false;
                    try
                    {
                        // Status and body are copied out before the response is disposed in
                        // finally, so the parsing below never touches the disposed object.
                        isSuccessful = responseData.IsSuccessful;
                        contentString = responseData.ContentString;
                    }
                    finally { responseData?.Dispose(); }
                    if (isSuccessful && contentString.IsSet())
                    {
                        XmlDocument xmlDocument = new XmlDocument();
                        // DTD processing is ignored and the resolver is null, so loading the
                        // document does not fetch external resources.
                        using (XmlReader reader = XmlReader.Create(new StringReader(contentString),
                            new XmlReaderSettings() { ValidationType = ValidationType.None, DtdProcessing = DtdProcessing.Ignore }))
                        {
                            xmlDocument.XmlResolver = null;
                            xmlDocument.Load(reader);
                            // Below patch level 94 only the older layout is parsed, and the result
                            // is marked non-fuzzy.
                            if (patchLevelSufficient == false)
                            {
                                AbapTNodes = ParseAbapTransactionWebService(xmlDocument, connection);
                                AbapTNodes.FuzzySearchResulst = false;
                            }
                            else
                            {
                                try
                                {
                                    bool tryFallback = false;
                                    // When the answer has none of the TRA, WDA or FPM sections,
                                    // the parser sets tryFallback and the older layout is parsed
                                    // from the same document.
                                    AbapTNodes = ParseFuzzySearchWebService(xmlDocument, connection, ref tryFallback);
                                    if (tryFallback)
                                    {
                                        Log.Verbose("Fuzzy search format not detected, retry parsing old format.");
                                        AbapTNodes = ParseAbapTransactionWebService(xmlDocument, connection);
                                        // tryFallback is true here, so this marks the result as
                                        // non-fuzzy.
                                        AbapTNodes.FuzzySearchResulst = !tryFallback;
                                    }
                                }
                                catch (Exception)
                                {
                                    // Any exception from the fuzzy parser, including one rethrown
                                    // for a single bad item, leads to a full reparse in the older
                                    // layout.
                                    Log.Verbose("Failed to parse fuzzy search format, retry parsing old format.");
                                    AbapTNodes = ParseAbapTransactionWebService(xmlDocument, connection);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The WebException can arrive directly or wrapped as the inner exception; when
                    // one is found, its message is the one logged.
                    WebException we = e as WebException ?? e.InnerException as WebException;
                    Log.Warn($"Failed to query for applications: {connectionUrl} ({(we ?? e).Message})");
                    WebUtil.LogBodyOfWebException(we, true);
                }
                // Every path past the length check replaces the cache, failed requests included.
                // An empty cached result is never reused, because CanReuseLastQuery needs a
                // matching transaction code.
                AbapTNodes.Query = query;
                __lastAbapQuery = AbapTNodes;
                __lastAbapQuery.Connection = connection;
                return AbapTNodes;
            }
        }

        /// <summary>
        /// Reads the fuzzy layout: URL templates come from the TRA, WDA and FPM sections, and items
        /// come from one RESULT_LIST whose children carry DESCR, APPTYPE, T1 and T2. tryFallback is
        /// set only when all three sections are missing.
        /// </summary>
        private static AbapNodes ParseFuzzySearchWebService(XmlDocument xmlDocument, Connection connection, ref bool tryFallback)
        {
            using (new Footprint())
            {
                AbapNodes t = new AbapNodes();
                // An offline or non-webservice connection returns an empty list without reading
                // the XML, and tryFallback stays false.
                if (connection == null || connection.Status.State != ConnectionState.Online)
                {
                    Log.Debug("Not connected.");
                    return t;
                };

                if (!(connection.Type == ConnectionType.ABAP_WEBSERVICE))
                {
                    return t;
                }

                // Keeps only the scheme, host and port of the connection URL; the templates supply
                // the path.
                string absUrl = new Uri(connection.Url).GetLeftPart(UriPartial.Authority);
                if (absUrl.EndsWith("/"))
                {
                    absUrl = absUrl.Substring(0, absUrl.Length - 1);
                }
                XmlNode webDynApps = xmlDocument.SelectSingleNode("descendant::" + WdaAppType);
                string webDynQueryUrl = string.Empty;
                if (webDynApps != null)
                {
                    webDynQueryUrl = webDynApps?.SelectSingleNode(@"URL")?.InnerText;
                    // URL is preferred; IBN_URI is read when URL is empty or absent.
                    if (!webDynQueryUrl.IsSet()) webDynQueryUrl = webDynApps?.SelectSingleNode(@"IBN_URI")?.InnerText;
                }

                XmlNode classicApps = xmlDocument.SelectSingleNode("descendant::" + TraAppType);
                string transactionQueryUrl = string.Empty;
                if (classicApps != null)
                {
                    transactionQueryUrl = classicApps?.SelectSingleNode(@"URL")?.InnerText;
                    if (!transactionQueryUrl.IsSet()) transactionQueryUrl = classicApps?.SelectSingleNode(@"IBN_URI")?.InnerText;
                }

                XmlNode fpmApps = xmlDocument.SelectSingleNode("descendant::" + FpmAppType);
                string fpmQueryUrl = string.Empty;
                if (fpmApps != null)
                {
                    fpmQueryUrl = fpmApps?.SelectSingleNode(@"URL")?.InnerText;
                    if (!fpmQueryUrl.IsSet()) fpmQueryUrl = fpmApps?.SelectSingleNode(@"IBN_URI")?.InnerText;
                }

                if (classicApps == null && fpmApps == null && webDynApps == null)
                {
                    tryFallback = true;
                    return t;
                }
                XmlNode resultListApps = xmlDocument.SelectSingleNode("descendant::RESULT_LIST");

                if (resultListApps != null)
                {
                    Log.Verbose("Matching transactions or applications or fpm searches:");
                    foreach (XmlNode app in resultListApps.ChildNodes)
                    {
                        try
                        {
                            string descr = app.SelectSingleNode("descendant::DESCR")?.InnerText;
                            string appType = app.SelectSingleNode("descendant::APPTYPE")?.InnerText;
                            string token1 = app.SelectSingleNode("descendant::T1")?.InnerText;
                            string token2 = app.SelectSingleNode("descendant::T2")?.InnerText;
                            // Equals is called on the APPTYPE value, so a child without APPTYPE
                            // throws and, through the rethrow below, ends this parse. Children
                            // with any other type are skipped.
                            if (appType.Equals(TraAppType))
                            {
                                string uiTitle = token1;
                                string uiDescritption = descr;
                                // The display string is "description (code)", for example "Create
                                // order (VA01)", or just the code when there is no description.
                                string uiDisplayString = uiDescritption.IsSet() ? uiDescritption + " (" + uiTitle + ")" : uiTitle;
                                var transaction = AbapTransactionNode.Create(connection, uiDisplayString, uiTitle, absUrl + transactionQueryUrl.Replace(Token1, token1));
                                t.Add(transaction);
                            }
                            else if (appType.Equals(WdaAppType))
                            {
                                string navigationPath = webDynQueryUrl;
                                navigationPath = navigationPath.Replace(Token1, token1);
                                navigationPath = navigationPath.Replace(Token2, token2);
                                string uiTitle = token1;
                                // Without a description the display string starts with a space,
                                // for example " (MYAPP)"; with a null T1 and no description it is
                                // empty.
                                string uiDisplayString = descr.IsSet() ? descr + (uiTitle != null ? " (" + uiTitle + ")" : "") : (uiTitle != null ? " (" + uiTitle + ")" : "");
                                // The title gets a "QL:" prefix unless it already has one: "MYAPP"
                                // becomes "QL:MYAPP", while "QL:MYAPP" stays as it is.
                                uiTitle = uiTitle.IsSet() && uiTitle.StartsWith("QL:") ? uiTitle : "QL:" + uiTitle;
                                // Paths starting with "ls-ibn" are kept as they are; any other
                                // path is made absolute with absUrl.
                                var abapWebDynproNode = new AbapWebDynproNode(connection, uiDisplayString, uiTitle, (navigationPath.StartsWith("ls-ibn")) ? navigationPath : absUrl + navigationPath);
                                t.Add(abapWebDynproNode);
                                Log.Verbose("\t", uiDisplayString);
                            }
                            else if (appType.Equals(FpmAppType))
                            {
                                string navigationPath = fpmQueryUrl;
                                navigationPath = navigationPath.Replace(Token1, token1);
                                navigationPath = navigationPath.Replace(Token2, token2);
                                string uiTitle = token1;
                                string uiDisplayString = descr.IsSet() ? descr + (uiTitle != null ? " (" + uiTitle + ")" : "") : (uiTitle != null ? " (" + uiTitle + ")" : "");
                                // Same prefix rule as for Web Dynpro, applied directly to token1.
                                uiTitle = token1.IsSet() && token1.StartsWith("QL:") ? token1 : "QL:" + token1;
                                var abapWebDynproNode = new AbapWebDynproNode(connection, uiDisplayString, uiTitle, (navigationPath.StartsWith("ls-ibn")) ? navigationPath : absUrl + navigationPath);
                                t.Add(abapWebDynproNode);
                                Log.Verbose("\t", uiDisplayString);
                            }
                        }
                        catch (Exception e)
                        {
                            Log.LogException(e, "Failed to parse node: " + app);
                            // Rethrows after logging, so the caller's catch reparses the whole
                            // document in the older layout.
                            throw e;
                        }
                    }
                }
                return t;
            }
        }

        private static AbapNodes ParseAbapTransactionWebService(XmlDocument xmlDocument, Connection connection)
        {
            using (new Footprint())
            {
                AbapNodes AbapTNodes = new AbapNodes();
                if (connection == null || connection.Status.State != ConnectionState.Online)
                {
                    Log.Debug("Not connected.");
                    return AbapTNodes;
                };

                if (!(connection.Type == ConnectionType.ABAP_WEBSERVICE))
                {
                    return AbapTNodes;
                }

                string absUrl = new Uri(connection.Url).GetLeftPart(UriPartial.Authority);
                if (absUrl.EndsWith("/"))
                {
                    absUrl = absUrl.Substring(0, absUrl.Length - 1);
                }

                // The mere presence of POSSIBLY_MORE_HITS marks the list as truncated, which also
                // stops CanReuseLastQuery from reusing it.
                XmlNode MorNode = xmlDocument.SelectSingleNode("descendant::POSSIBLY_MORE_HITS");
                if (MorNode != null)
                {
                    AbapTNodes.HasMoreItems = true;
                }

                // try to parse transaction code search
                try
                {
                    // search usable nodes
                    XmlNode transactions = xmlDocument.SelectSingleNode("descendant::TRANSACTIONS");
                    // A missing TRANSACTIONS section or URL throws here. The outer catch logs it,
                    // and the Web Dynpro and FPM sections are still parsed.
                    XmlNode url = transactions.SelectSingleNode("URL");
                    string queryUrl = url.InnerText;
                    XmlNode resultList = transactions.SelectSingleNode("APPLICATIONS");

                    if (resultList != null)
                    {
                        Log.Verbose("Matching SAP GUI transactions:");
                        foreach (XmlNode transactionNode in resultList.ChildNodes)
                        {
                            try
                            {
                                XmlNode title = transactionNode.SelectSingleNode("descendant::NAME");
                                string uiTitle = title.InnerText;
                                XmlNode description = transactionNode.SelectSingleNode("descendant::DESCRIPTION");
                                string uiDescription = description != null ? description.InnerText : null;
                                string uiDisplayString = uiDescription.IsSet() ? uiDescription + " (" + uiTitle + ")" : uiTitle;
                                // NAME both titles the node and fills the @URL_TOKEN@ placeholder;
                                // for example, VA01 replaces the token in the template.
                                var transaction = AbapTransactionNode.Create(connection, uiDisplayString, uiTitle, absUrl + queryUrl.Replace("@URL_TOKEN@", uiTitle));
                                AbapTNodes.Add(transaction);
                                Log.Verbose("\t", uiDisplayString);
                            }
                            catch (Exception e)
                            {
                                // A bad item is logged and skipped, and the rest of the list is
                                // still read.
                                Log.LogException(e, "Failed to parse transaction node: " + transactionNode);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogException(e, "Failed to parse transactions");
                }

                // try to parse web dynpro and fpm search parsing
                ParseWebdynProAppsOrFPMSearches(connection, AbapTNodes, absUrl, xmlDocument, WEB_DYNPRO_ABAPS);
                ParseWebdynProAppsOrFPMSearches(connection, AbapTNodes, absUrl, xmlDocument, FPM_SAVED_SEARCHES);

                // With more hits flagged, the last node is dropped. Web Dynpro and FPM nodes were
                // appended after the transactions, so this is the last item of the combined list.
                if (AbapTNodes.HasMoreItems)
                {
                    AbapTNodes.RemoveAt(AbapTNodes.Count - 1);
                }
                return AbapTNodes;
            }
        }

        /// <summary>
        /// Appends the nodes from one older-layout section, named by kategory, to AbapTNodes;
        /// connectionUrl here is the scheme-host-port prefix. Errors for the whole section or for a
        /// single item are logged and never reach the caller.
        /// </summary>
        private static void ParseWebdynProAppsOrFPMSearches(Connection connection, AbapNodes AbapTNodes, string connectionUrl, XmlDocument xmlDocument, string kategory)
        {
            try
            {
                XmlNode webdynpro = xmlDocument.SelectSingleNode("descendant::" + kategory);
                if (webdynpro != null)
                {
                    XmlNode urlWebdynpro = webdynpro.SelectSingleNode("URL");
                    if (urlWebdynpro != null)
                    {
                        string wdQueryUrl = urlWebdynpro.InnerText;
                        XmlNode wdResultList = webdynpro.SelectSingleNode("APPLICATIONS");
                        if (wdResultList != null)
                        {
                            Log.Verbose("Matching transactions or applications or fpm searches:");
                            foreach (XmlNode webDynTransactionNode in wdResultList.ChildNodes)
                            {
                                try
                                {
                                    /* access specific for WebDynpro transactions */
                                    XmlNode titleWdNode = webDynTransactionNode.SelectSingleNode("descendant::NAME");
                                    // Items without NAME are skipped without logging.
                                    if (titleWdNode != null)
                                    {
                                        string uiTitleWd = titleWdNode.InnerText;
                                        XmlNode descriptionWdNode = webDynTransactionNode.SelectSingleNode("descendant::DESCRIPTION");
                                        string uiDescriptionWd = descriptionWdNode != null ? descriptionWdNode.InnerText : null;
                                        string uiDisplayStringWd = uiDescriptionWd.IsSet() ? uiDescriptionWd + (uiTitleWd != null ? " (" + uiTitleWd + ")" : "") : (uiTitleWd != null ? " (" + uiTitleWd + ")" : "");

                                        /* sets the token to the name of the transaction incase no url_token is set */
                                        XmlNode urlTokenWdNode = webDynTransactionNode.SelectSingleNode("descendant::URL_TOKEN");
                                        // URL_TOKEN fills the placeholder when it is present;
                                        // otherwise NAME is used.
                                        string urlTokenWd = urlTokenWdNode != null ? urlTokenWdNode.InnerText : uiTitleWd;

                                        /* query string must begin with QL: to not be misunderstood by sapgui */
                                        uiTitleWd = uiTitleWd.IsSet() && uiTitleWd.StartsWith("QL:") ? uiTitleWd : "QL:" + uiTitleWd;
                                        var abapWebDynproNode = new AbapWebDynproNode(connection, uiDisplayStringWd, uiTitleWd, connectionUrl + wdQueryUrl.Replace("@URL_TOKEN@", urlTokenWd));
                                        AbapTNodes.Add(abapWebDynproNode);

                                        Log.Verbose("\t", uiDisplayStringWd);
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.LogException(e, "Failed to parse node: " + webDynTransactionNode);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "Failed to parse " + kategory);
            }
        }
    }
}
