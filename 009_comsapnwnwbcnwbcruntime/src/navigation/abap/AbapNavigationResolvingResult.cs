/*
 * Turns the XML answer of a navigation resolve into an AbapNavigationResolvingResult in a single
 * forward-only pass of one XmlTextReader. When Parse meets a POST_BODY or NAVIGATION_ENTRY
 * element, it hands the same reader to ParsePostBody or ParseNavigationNode. These read up to the
 * matching end tag and return, so the outer loop resumes after that block. Text of other elements
 * is matched against the name of the most recently opened element. After reading, a REPORT_TYPE
 * value overrides the node's app type, and CreateTargetNode wraps everything in an ObnNode whose
 * short URLs are completed from the connection. XML errors are logged, and whatever was read up to
 * that point is still used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.navigation.core;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.abap
{
    internal class AbapNavigationResolvingResult : NavigationResolvingResult
    {
        /// <summary>
        /// Set only when the answer contains a POST_BODY element; otherwise it keeps its default.
        /// </summary>
        public override Postbody Postbody { get; set; }

        /// <summary>
        /// Parses the result of a nvaigation resolving.  
        /// </summary>
        /// <param name="xml">the result of a nvaigation resolving in xml format</param>
        /// <param name="connection">the connection</param>
        /// <returns>a parsed resolve result</returns>
        public static NavigationResolvingResult Parse(String xml, Connection connection, String decodedNwbcContextFromRequest = null)
        {
            Log.Debug("Parsing of resolving result is started ...");
            AbapNavigationResolvingResult result = new AbapNavigationResolvingResult();
            String contextTag = null;
            // Stays UNDEFINED unless a REPORT_TYPE text is read; only then does it override the
            // app type taken from the NAVIGATION_ENTRY node.
            AppType appType = AppType.UNDEFINED;
            result.NavigationMode = LsapiNavMode.UNDEFINED;
            String sm59Destination = null;
            String url = null;

            try
            {
                using (var reader = new XmlTextReader(new StringReader(xml)))
                {
                    // With Ignore, a DOCTYPE declaration is skipped instead of being processed or
                    // rejected.
                    reader.DtdProcessing = DtdProcessing.Ignore;

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Document:
                                break;
                            case XmlNodeType.Element:
                                // Text nodes that follow are attributed to this name, because the
                                // Text case below switches on the last opened element.
                                contextTag = reader.Name;

                                if ("POST_BODY".Equals(contextTag))
                                {
                                    // ParsePostBody consumes the reader up to </POST_BODY>, so the
                                    // NAME/VALUE texts inside never reach the outer Text case.
                                    result.Postbody = ParsePostBody(reader);
                                    // End of POST_BODY
                                }
                                else if ("NAVIGATION_ENTRY".Equals(contextTag))
                                {
                                    // Like POST_BODY, the child elements up to </NAVIGATION_ENTRY>
                                    // are consumed by the nested parser and are not seen by this
                                    // loop.
                                    ParseAndSetTargetNode(reader, result, connection);
                                }

                                break;
                            case XmlNodeType.EndElement:
                                break;

                            case XmlNodeType.Text:
                                switch (contextTag)
                                {
                                    case "TARGET_URL":
                                        url = reader.Value;
                                        break;
                                    case "REPORT_TYPE":
                                        appType = NavigationNode.ParseReportType(reader.Value);
                                        break;
                                    case "CLIENT_TYPE":
                                        break;
                                    case "ANSWER_CACHEABLE":
                                        // A flag is true only for the exact text "X"; any other
                                        // text gives false, and an empty element produces no Text
                                        // node, leaving the default.
                                        result.Cacheable = "X".Equals(reader.Value);
                                        break;
                                    case "SUSPEND_CURR_SESSION":
                                        result.SuspendCurrentSession = "X".Equals(reader.Value);
                                        break;
                                    case "RESUME_LAST_SESSION":
                                        result.ResumeLastSession = "X".Equals(reader.Value);
                                        break;
                                    case "UNRESOLVED_PORTAL_URL":
                                       result.Unresolved = "X".Equals(reader.Value);
                                        break;
                                    case "MODE":
                                        // Unknown or empty mode text yields UNDEFINED, which later
                                        // lets the node keep its own navigation mode.
                                        result.NavigationMode = ConvertToLsapiNavMode(reader);
                                        break;
                                    case "SM59_RFC_DEST_NAME":
                                    // Both tag spellings feed the same variable; if both occur,
                                    // the later one wins.
                                    case "SM59_RFC_DESTINATION_NAME":
                                        sm59Destination = reader.Value;
                                        break;
                                    case "NWBC_CONTEXT":
                                        // A value for which IsSet is false is stored as null
                                        // rather than kept as is.
                                        result.NwbcContext = reader.Value.IsSet() ? reader.Value : null;
                                        break;
                                }
                                break;
                        }
                    }
                }
            }
            catch (XmlException e)
            {
                // A malformed document only ends the read loop; the steps below still run and
                // build a target node from the values gathered so far.
                Log.LogException(e, "NwbcRuntime: Failed to parse NavigationResolvingResult XML");
            }

            if (appType != AppType.UNDEFINED)
            {
                // On a conflict, the node's type is logged and then replaced by the resolver's
                // REPORT_TYPE.
                if (result.AppType != AppType.UNDEFINED && !result.AppType.Equals(appType))
                    Log.Warn("Different appTye in node and resolving result: node=", result.AppType, "resolve=", appType);

                result.AppType = appType;
            }

            // The stored NwbcContext stays in its raw form; it is decoded only for this
            // case-insensitive comparison, and a difference is merely logged.
            if (decodedNwbcContextFromRequest.IsSet() && result.NwbcContext.IsSet())
            {
                var nwbcContextFromNavResult = ConvertUtils.UrlDecode(result.NwbcContext);
                if (!decodedNwbcContextFromRequest.Equals(nwbcContextFromNavResult, StringComparison.OrdinalIgnoreCase))
                {
                    Log.Verbose("New NWBC Context from the navigation resolving result detected "
                                + result.NwbcContext + ". This context should now be used for follow-up navigations");
                }
            }
            Log.Debug("Parsing was enden and target node is getting created");
            // Replaces the NavigationNode set while parsing NAVIGATION_ENTRY with an ObnNode built
            // from it, so the SM59 destination below goes onto the final node.
            result.TargetNode = CreateTargetNode(result, connection, url);
            if (sm59Destination.IsSet() && result.TargetNode != null)
                result.TargetNode.RfcDestinationSystemName = sm59Destination;

            return result;
        }

        private static LsapiNavMode ConvertToLsapiNavMode(XmlTextReader reader)
        {
            try
            {
                // The text is parsed into an EpcmNavMode and mapped to the Lsapi mode; an
                // exception from unparseable text is caught below and turned into UNDEFINED.
                return reader.Value.IsSet() ? EnumExtensionMethods.Parse(EpcmNavMode.UNDEFINED, reader.Value).ToLsapiNavMode() : LsapiNavMode.UNDEFINED;
            }
            catch (Exception)
            {
                return LsapiNavMode.UNDEFINED;
            }
        }

        private static void ParseAndSetTargetNode(XmlTextReader reader, AbapNavigationResolvingResult result, Connection connection)
        {
            // Null when the reader ended or failed before </NAVIGATION_ENTRY>; then TargetNode
            // becomes null and AppType is left unchanged.
            NavigationNode node = ParseNavigationNode(reader, connection);
            result.TargetNode = node;
            if (node != null)
                result.AppType = node.AppType;
        }

        private static Node CreateTargetNode(NavigationResolvingResult navigationResolveResult, Connection connection, String url)
        {
            var targetUrl = url;
            /* Evaluate the target URL:
             * 
             * It may be a "short" URL starting with "/" only, assuming the system
             * already includes the ICF service path. 
             */

            if (targetUrl.IsSet() && targetUrl.StartsWith("/"))
            {
                /*
                 * It's a short URL without protocoll, port, server etc. So we have to fetch this
                 * parts from the connection.
                 */
                String str = connection.Url;
                String authority = new Uri(str).GetLeftPart(UriPartial.Authority);
                Log.Debug("Target url is concatinated based on connection url: " + authority + " and target URL: " + url);

                targetUrl = authority + targetUrl;
            }

            // This is the node parsed from NAVIGATION_ENTRY, or null if the answer had none.
            Node targetNode = navigationResolveResult.TargetNode;

            ObnNode node;

            /* Resolving obn without target node (devcamp) */
            if (targetNode == null)
            {
                Log.Debug("Creating new temp ObnNode");
                // The new GUID gives each temporary node a distinct id, so separate resolves do
                // not share one.
                node = new ObnNode(connection, "OBN:" + Guid.NewGuid().ToString());
            }
            else
            {
                Log.Debug("Target node is used in order to create ObnNode");
                node = new ObnNode(targetNode);
                // The resolver's mode wins only when it is defined; otherwise the mode copied from
                // the target node is kept.
                node.Change.NavigationMode = navigationResolveResult.NavigationMode.Equals(LsapiNavMode.UNDEFINED) ? node.NavigationMode : navigationResolveResult.NavigationMode;
            }

            // Assigned whatever targetUrl holds, including null when no TARGET_URL was read.
            node.Change.Url = targetUrl;
            node.Change.CanvAppType = navigationResolveResult.AppType.ToCanvasAppType();

            Log.Debug("Target Node : " + node?.ToString() + "; with URL: " + node.Url);
            return node;
        }


        /// <summary>
        /// Builds a result that carries only the error text; every other property keeps its default
        /// value.
        /// </summary>
        public static NavigationResolvingResult Error(String text)
        {
            var result = new AbapNavigationResolvingResult
            {
                ErrorText = text,
                TargetNode = null,
            };
            return result;
        }

        /// <summary>
        /// Collects the text of each child element by tag name until &lt;/NAVIGATION_ENTRY&gt;,
        /// then lets ABAPNavigationTreeParser build the node from that dictionary.
        /// </summary>
        private static NavigationNode ParseNavigationNode(XmlReader reader, Connection connection)
        {
            var navNodeProperties = new Dictionary<String, String>();
            String contextTag = null;

            try
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Document:
                            break;
                        case XmlNodeType.Element: // The node is an element.
                            contextTag = reader.Name;
                            break;
                        case XmlNodeType.EndElement:
                            if ("NAVIGATION_ENTRY".Equals(reader.Name))
                                return ABAPNavigationTreeParser.ParseNode(navNodeProperties, connection);
                            break;
                        case XmlNodeType.Text:
                            if (contextTag != null)
                                navNodeProperties.Add(contextTag, reader.Value);
                            break;
                    }
                }
            }
            catch (XmlException e)
            {
                Log.LogException(e, "Failed to parse XML");
            }
            // Reached when the document ends before </NAVIGATION_ENTRY> or is malformed, so the
            // caller receives no node.
            return null;
        }

        /// <summary>
        /// Builds a form-style post body from IHTTPNVP entries, each holding a NAME and a VALUE,
        /// and stops at &lt;/POST_BODY&gt;. Example: NAME "a" with VALUE "x y" becomes the
        /// parameter "a=" followed by the URL-encoded "x y".
        /// </summary>
        public static Postbody ParsePostBody(XmlTextReader reader)
        {
            Postbody postBody = null;
            String contextTag = null;
            String elementName = null;
            String elementValue = null;

            try
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Document:
                            break;
                        case XmlNodeType.Element:
                            contextTag = reader.Name;

                            if ("IHTTPNVP".Equals(contextTag))
                            {
                                // Clearing both at the start of each entry keeps a pair from
                                // inheriting the name or value of the previous one.
                                elementName = null;
                                elementValue = null;
                            }

                            break;
                        case XmlNodeType.EndElement:
                            if ("POST_BODY".Equals(reader.Name))
                            {
                                return postBody;
                            }

                            // An entry without NAME text is dropped; the value is encoded but the
                            // name is used as read.
                            if ("IHTTPNVP".Equals(reader.Name) && elementName != null)
                            {
                                // value may contain special chars that must be escaped 
                                String newParam = elementName + "=" + ConvertUtils.UrlEncode(elementValue);

                                // The first pair creates the Postbody and later pairs are
                                // appended, so an empty POST_BODY returns null.
                                if (postBody == null)
                                    postBody = new Postbody(newParam);
                                else
                                    postBody.Append(newParam);
                            }

                            break;
                        case XmlNodeType.Text:
                            if ("NAME".Equals(contextTag))
                                elementName = reader.Value;
                            else if ("VALUE".Equals(contextTag))
                                elementValue = reader.Value;
                            break;
                    }
                }
            }
            catch (XmlException e)
            {
                Log.LogException(e, "Failed to parse XML");
            }

            // Reached when </POST_BODY> never arrives or the XML is malformed; the pairs collected
            // so far are returned.
            return postBody;
        }
    }
}
