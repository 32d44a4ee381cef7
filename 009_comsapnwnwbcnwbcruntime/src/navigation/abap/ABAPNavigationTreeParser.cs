/*
 * Reads an ABAP-format navigation tree from an XML reader in one forward pass and turns each item
 * element into a NavigationLeaf or NavigationFolder, which it appends to the caller's list. Parse
 * tracks the current tag and collects the text of each tag inside an item into a name-to-value
 * map. The closing item tag hands that map first to any informers and then to ParseNode, which
 * maps known tag names onto node setters. Side panel, link collection and menu info sections are
 * read by their own helper loops, which move the shared reader past those sections before Parse
 * continues. When a user menu tree closes, PimpCanvasAppType marks matching nodes as search
 * providers by checking them against the connection's system info.
 */
namespace com.sap.nw.nwbc.nwbcruntime.navigation.abap
{
    using com.sap.nw.nwbc.config;
    using com.sap.nw.nwbc.model.node;
    using com.sap.nw.nwbc.model.runtime;
    using com.sap.nw.nwbc.nwbcruntime.core;
    using com.sap.nw.nwbc.nwbcruntime.navigation.core;
    using com.sap.nw.nwbc.translation.api;
    using com.sap.nw.nwbc.util;
    using com.sap.nw.nwbc.util.trace;
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Xml;

    /// <summary>
    /// Parser for ABAP format of Navigation Tree (*.nav.xml files).
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public static class ABAPNavigationTreeParser
    {
        /// <summary>
        /// If nodes have type FL it will have value "FL" in the xml file.
        /// </summary>
        private const string kABAPXML_REPORTTYPE_FL = "FL";

        /// <summary>
        /// If nodes are link page references, for example in the Internet FEED export this is the report type
        /// </summary>
        private const string kABAPXML_REPORTTYPE_LPD = "LPD_REF";

        /// <summary>
        /// Constant to parse the to differentiate tree types.
        /// </summary>
        public const string kUSER_MENU = "USER_MENU";

        /// <summary>
        /// Constant to parse the to differentiate tree types.
        /// </summary>
        public const string kSAP_MENU = "SAP_MENU";

        /// <summary>
        /// Constant to parse the to differentiate tree types.
        /// </summary>
        public const string kFAVORITES = "FAVORITES";

        /// <summary>
        /// Constant to parse the to differentiate tree types.
        /// </summary>
        public const string kUSER_MENU_INFO = "USER_MENU_INFO";

        /// <summary>
        /// Constant to parse the to differentiate tree types.
        /// </summary>
        public const string kSAP_MENU_INFO = "SAP_MENU_INFO";

        /// <summary>
        /// Constant to parse the to differentiate tree types.
        /// </summary>
        public const string kABAPXML_UNIQUE_ID = "UNIQUE_ID";

        /// <summary>
        /// Parses a navigation tree from the given reader.
        /// </summary>
        /// <param name="reader">Xml Text Reader</param>
        /// <param name="treeNodes">List of tree nodes.</param>
        /// <param name="connection">Connection instance</param>
        /// <param name="informers">List of IParserInformer instances</param>
        /// <param name="disableNodes">whether the parsed nodes are disabled</param>
        /// <param name="treeType">Navigation node type</param>
        public static void Parse(ref XmlTextReader reader, List<NavigationNode> treeNodes, Connection connection, List<IParserInformer> informers, bool disableNodes, out NavigationNodeType treeType)
        {
            // Map to store XML tags.
            Dictionary<string, string> allInParams = new Dictionary<string, string>();

            // Name of the element whose text is being collected. It is set on every opening and
            // closing tag, and cleared on item so that text directly inside an item is never
            // stored.
            string currTag = null;

            // Application IDs from the current item's SIDE_PANELS section. They are reset at each
            // item, so an item without that section passes null to its node.
            List<string> sidePanelApplIDs = null;
            List<string> linkCollectionApplIDs = null;
            // True only for a non-null, non-empty informer list. For a null list the
            // null-conditional yields null, and that compares as false.
            bool areInformersEnabled = (informers?.Count > 0);

            try
            {
                // Tree type from the most recent opening tree element, passed to every node built
                // after it. Items that appear before any tree element get Unknown.
                NavigationNodeType nodeType = NavigationNodeType.Unknown;
                // The method returns from inside this loop once a tree closing tag is reached, so
                // any content after that tag is not read.
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Document:
                            break;
                        case XmlNodeType.Element:
                            // Every opening tag becomes the current tag, so any element with text
                            // inside an item is recorded under its own name, whether or not
                            // ParseNode recognizes it.
                            currTag = reader.Name;
                            switch (currTag)
                            {
                                case ("item"):
                                    // A new item starts. The previous item's collected tags and
                                    // side panel IDs are dropped so nothing carries over between
                                    // nodes.
                                    allInParams.Clear();
                                    currTag = null;
                                    sidePanelApplIDs = null;
                                    linkCollectionApplIDs = null;
                                    break;
                                case "SIDE_PANELS":
                                    // The helper consumes the reader up to the closing section
                                    // tag, including the nested item and UNIQUE_ID elements. Those
                                    // inner items therefore never reach this loop and never reset
                                    // the outer item's tags. An empty section has no closing tag
                                    // to stop at, so it maps to null without calling the helper.
                                    sidePanelApplIDs = reader.IsEmptyElement ? null : ParseSidePanelOrLinkCollections(reader);
                                    break;
                                case "LINK_COLLECTIONS":
                                    linkCollectionApplIDs = reader.IsEmptyElement ? null : ParseSidePanelOrLinkCollections(reader);
                                    break;
                                // NAVIGATION_TREE is treated exactly like USER_MENU, both for the
                                // node type here and for the tree type returned at its closing
                                // tag.
                                case "NAVIGATION_TREE":
                                case kUSER_MENU:
                                    nodeType = NavigationNodeType.UserMenuTree;
                                    break;
                                case kSAP_MENU:
                                    nodeType = NavigationNodeType.SapMenuTree;
                                    break;
                                case (kFAVORITES):
                                    nodeType = NavigationNodeType.FavoritesTree;
                                    break;
                                case (kUSER_MENU_INFO):
                                    // The menu info helper reads up to the matching closing tag
                                    // and only updates flags on the connection; it adds no nodes.
                                    // The as-cast yields null when the connection is not an
                                    // NwbcConnection.
                                    ParseMenuInfo(reader, connection as NwbcConnection, kUSER_MENU_INFO);
                                    break;
                                case (kSAP_MENU_INFO):
                                    ParseMenuInfo(reader, connection as NwbcConnection, kSAP_MENU_INFO);
                                    break;
                                case ("FAVORITES_INFO"):
                                    ParseMenuInfo(reader, connection as NwbcConnection, "FAVORITES_INFO");
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            // Closing tags also become the current tag, so text that follows a
                            // closing tag is stored under that tag's name unless the name is
                            // already in the map.
                            currTag = reader.Name;
                            switch (currTag)
                            {
                                case "item": // End of node found => parse collected params!
                                    //start informer part
                                    if (areInformersEnabled)
                                    {
                                        foreach (IParserInformer item in informers)
                                        {
                                            // Informers receive the raw tag map before ParseNode
                                            // runs, so they also see items that ParseNode later
                                            // rejects for lacking REPORT_TYPE.
                                            item.OnAddNode(allInParams);
                                        }
                                    }
                                    //end informer part
                                    NavigationNode newNode = ParseNode(allInParams, connection, nodeType);
                                    // ParseNode returns null when the item had no REPORT_TYPE, and
                                    // such items are dropped here.
                                    if (newNode != null)
                                    {
                                        // Null when the item had no non-empty SIDE_PANELS section.
                                        newNode.SetSidePanelApplicationIDs(sidePanelApplIDs);
                                        // Applied after ParseNode, so disableNodes overrides the
                                        // item's own IS_DISABLED value; when the flag is false,
                                        // the item's value stands.
                                        if (disableNodes)
                                        {
                                            newNode.SetDisabled(true);
                                        }
                                        // Nodes are appended in document order to the caller's
                                        // list, which is not cleared first. Right after this,
                                        // every WEBGUI node on an NwbcConnection is stored as
                                        // EsProvider, so the last such node in the document is the
                                        // one that remains.
                                        treeNodes.Add(newNode);
                                    }

                                    // This part is only required by SEARCH node
                                    if (newNode != null && newNode.CanvAppType.Equals(CanvasAppType.WEBGUI) && connection is NwbcConnection)
                                    {
                                        ((NwbcConnection)connection).EsProvider = newNode;
                                    }
                                    break;
                                case "NAVIGATION_TREE":
                                case kUSER_MENU:
                                    // The user menu tree closes: the type is returned and search
                                    // provider reclassification runs over the whole list,
                                    // including nodes that were already in it before this call.
                                    // SAP menu and favorites trees return without that step.
                                    treeType = NavigationNodeType.UserMenuTree;
                                    PimpCanvasAppType(treeNodes, connection);
                                    // treeType is set only on these early returns; every other way
                                    // out of the method ends with Unknown.
                                    return;
                                case (kSAP_MENU):
                                    treeType = NavigationNodeType.SapMenuTree;
                                    return;
                                case (kFAVORITES):
                                    treeType = NavigationNodeType.FavoritesTree;
                                    return;
                            }
                            break;
                        case XmlNodeType.Text:
                            // Only the first text for a tag name is kept per item, so a repeated
                            // tag or a later text node under the same name is ignored. An empty
                            // element produces no Text node, and its tag is then absent from the
                            // map.
                            if (currTag != null && !allInParams.ContainsKey(currTag))
                            {
                                allInParams.Add(currTag, reader.Value);
                            }
                            break;
                    }
                }
            }
            catch (XmlException e)
            {
                // Parse errors are logged and not rethrown. Nodes already added stay in treeNodes,
                // and the method falls through to report Unknown.
                Log.LogException(e, "Failed to parse XML. Exception text: " + e.Message);
            }
            catch (Exception e)
            {
                Log.LogException(e, "Failed to parse! ");
            }
            // Reached after a caught exception or when the input ends before any tree closing tag;
            // callers see Unknown in both cases.
            treeType = NavigationNodeType.Unknown;
        }


        /// <summary>
        /// Parses a navigation tree from the given reader.
        /// </summary>
        /// <param name="reader">Xml Text Reader</param>
        /// <param name="treeNodes">List of tree nodes.</param>
        /// <param name="connection">Connection instance</param>
        /// <param name="informers">List of IParserInformer instances</param>
        /// <param name="disableNodes">whether the parsed nodes are disabled</param>
        /// <param name="treeType">Navigation node type</param>
        public static void Parse(ref XmlReader reader, List<NavigationNode> treeNodes, Connection connection, List<IParserInformer> informers, bool disableNodes, out NavigationNodeType treeType)
        {
            // Map to store XML tags.
            Dictionary<string, string> allInParams = new Dictionary<string, string>();

            string currTag = null;
            List<string> sidePanelApplIDs = null;
            List<string> linkCollectionApplIDs = null;

            // Set up front so that the early return in the XmlException handler still leaves the
            // out value defined.
            treeType = NavigationNodeType.Unknown;

            bool areInformersEnabled = (informers?.Count > 0);

            try
            {
                NavigationNodeType nodeType = NavigationNodeType.Unknown;
                while (reader.Read())
                {
                    // Self-closing elements are skipped entirely. An empty item neither resets the
                    // map nor produces a node, an empty tag never becomes the current tag, and
                    // empty sections never reach the helpers, which is why the section cases below
                    // need no emptiness check.
                    if (reader.IsEmptyElement) { continue; }
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Document:
                            break;
                        case XmlNodeType.Element:
                            currTag = reader.Name;
                            switch (currTag)
                            {
                                case ("item"):
                                    allInParams.Clear();
                                    currTag = null;
                                    sidePanelApplIDs = null;
                                    linkCollectionApplIDs = null;
                                    break;
                                case "SIDE_PANELS":
                                    // Overload resolution picks the XmlReader helper, which
                                    // consumes the section up to its closing tag.
                                    sidePanelApplIDs = ParseSidePanelOrLinkCollections(reader);
                                    break;
                                case "LINK_COLLECTIONS":
                                    linkCollectionApplIDs = ParseSidePanelOrLinkCollections(reader);
                                    break;
                                case "NAVIGATION_TREE":
                                case kUSER_MENU:
                                    nodeType = NavigationNodeType.UserMenuTree;
                                    break;
                                case kSAP_MENU:
                                    nodeType = NavigationNodeType.SapMenuTree;
                                    break;
                                case (kFAVORITES):
                                    nodeType = NavigationNodeType.FavoritesTree;
                                    break;
                                case (kUSER_MENU_INFO):
                                    ParseMenuInfo(reader, connection as NwbcConnection, kUSER_MENU_INFO);
                                    break;
                                case (kSAP_MENU_INFO):
                                    ParseMenuInfo(reader, connection as NwbcConnection, kSAP_MENU_INFO);
                                    break;
                                case ("FAVORITES_INFO"):
                                    ParseMenuInfo(reader, connection as NwbcConnection, "FAVORITES_INFO");
                                    break;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            currTag = reader.Name;
                            switch (currTag)
                            {
                                case "item": // End of node found => parse collected params!
                                    //start informer part
                                    if (areInformersEnabled)
                                    {
                                        foreach (IParserInformer item in informers)
                                        {
                                            item.OnAddNode(allInParams);
                                        }
                                    }
                                    //end informer part
                                    NavigationNode newNode = ParseNode(allInParams, connection, nodeType);
                                    if (newNode != null)
                                    {
                                        newNode.SetSidePanelApplicationIDs(sidePanelApplIDs);
                                        if (disableNodes)
                                        {
                                            newNode.SetDisabled(true);
                                        }
                                        treeNodes.Add(newNode);
                                    }

                                    // This part is only required by SEARCH node
                                    if (newNode != null && newNode.CanvAppType.Equals(CanvasAppType.WEBGUI) && connection is NwbcConnection)
                                    {
                                        ((NwbcConnection)connection).EsProvider = newNode;
                                    }
                                    break;
                                case "NAVIGATION_TREE":
                                case kUSER_MENU:
                                    treeType = NavigationNodeType.UserMenuTree;
                                    PimpCanvasAppType(treeNodes, connection);
                                    return;
                                case (kSAP_MENU):
                                    treeType = NavigationNodeType.SapMenuTree;
                                    return;
                                case (kFAVORITES):
                                    treeType = NavigationNodeType.FavoritesTree;
                                    return;
                                // Any tree closing tag returns before this point, so ending here
                                // leaves treeType as the Unknown set at the start.
                                case ("asx:abap"): // Stop as soon as the asx:abap element has been processed
                                    return;
                            }
                            break;
                        case XmlNodeType.Text:
                            if (currTag != null && !allInParams.ContainsKey(currTag))
                            {
                                allInParams.Add(currTag, reader.Value);
                            }
                            break;
                    }
                }
            }
            catch (XmlException e)
            {
                // Special case for catching exception that there are characters after asx:abap element, which have to be ignored
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name.Equals("asx:abap"))
                {
                    // A failure while the reader still sits on the closing asx:abap element is
                    // only logged as a warning. The nodes parsed so far are kept and treeType
                    // stays Unknown.
                    Log.Warn("Tree is parsed until end element, means tree is completely parsed, but there is exception which could be ignored: " + e.Message);
                    return;
                }
                // Default way to handle XmlException
                else
                {
                    // Any other XML error is logged and then reported to the user with a
                    // translated title and text that includes the exception message.
                    Log.LogException(e, "Failed to parse XML. Exception text: " + e.Message);

                    // For invalid XML shows error about incomplete navigation tree
                    string messageBoxTitle = Translation.Get(NwbcTextID.SH_MESSAGE_TYPE_ERROR);
                    string messageBoxText = Translation.Get(NwbcTextID.TXTID_FND_NAVIGATION_TREE_FAILED_3, e.Message);
                    // After this call, execution falls through to the final assignment and returns
                    // Unknown.
                    NwbcConfiguration.Instance.ShowMessageBoxAndCloseClient(messageBoxText, messageBoxTitle, false);
                }
            }
            catch (Exception e)
            {
                // Failures other than XML errors, such as one raised by an informer or a node
                // setter, are only logged and show no message.
                Log.LogException(e, "Failed to parse! ");
            }
            // Reached when the input ends without a tree or asx:abap closing tag, or after a
            // handled exception that did not return early.
            treeType = NavigationNodeType.Unknown;
        }

        /// <summary>
        /// Pimps the canvas app types and the URLs (sap-client parameter) for nodes which should be used as 
        /// enterprise search providers but they are not per default. This is needed for compatibility with 
        /// the "(old design of) Multi-Provider Model".
        /// </summary>
        /// <param name="treeNodes">to search for ES providers</param>
        /// <param name="connection">which is used to be able to decide if the node url is an es provider</param>
        private static void PimpCanvasAppType(List<NavigationNode> treeNodes, Connection connection)
        {
            try
            {
                // Works only when the connection already holds an EsProvider, which Parse sets for
                // WEBGUI nodes; otherwise the list is left untouched.
                NwbcConnection nwbcConnection = connection as NwbcConnection;
                if (nwbcConnection == null || nwbcConnection.EsProvider == null)
                    return; // Nothing to do

                // Candidates are SAPGUI nodes whose set URL contains the connection's
                // EsProviderPath. A candidate becomes a search provider only if both its client
                // and its host match the backend.
                foreach (NavigationNode node in treeNodes)
                {
                    // es providers use a ""NAV:link to program (stod)" reference that does not have the correct type
                    if (node.Url.IsSet() && node.Url.Contains(nwbcConnection.EsProviderPath) && node.CanvAppType.Equals(CanvasAppType.SAPGUI))
                    {
                        bool isValidClient;
                        // With no sap-client in the URL, the backend client is written into it and
                        // the client counts as valid; for example, with client 100 the URL gains
                        // sap-client=100. The URL is changed even if the host check below then
                        // fails.
                        if (!BaseUrlUtil.GetUrlParameterValue(node.Url, "sap-client").IsSet())
                        {
                            string urlFromTree = node.Url;
                            BaseUrlUtil.AddOrReplaceUrlParameter(ref urlFromTree, "sap-client", connection.Backend.GetSysParamValue(SystemInfoParamT.SAP_CLIENT));
                            node.SetUrl(urlFromTree);
                            isValidClient = true;
                        }
                        else
                        {
                            // An explicit sap-client must equal the backend client exactly, and an
                            // unset backend client never matches.
                            string sapClient = connection.Backend.GetSysParamValue(SystemInfoParamT.SAP_CLIENT);
                            isValidClient = sapClient.IsSet() && sapClient.Equals(BaseUrlUtil.GetUrlParameterValue(node.Url, "sap-client"));
                        }

                        // We assume that a node is an es provide, if its product server equals the product server in the system info
                        string backendServer = connection.Backend.GetSysParamValue(SystemInfoParamT.HOST_URL);
                        // The URL must begin with the backend HOST_URL, and an unset HOST_URL
                        // never matches.
                        bool isValidHost = backendServer.IsSet() && node.Url.StartsWith(backendServer);

                        if (isValidHost && isValidClient)
                        {
                            // For example, a candidate URL that starts with HOST_URL and carries
                            // the same sap-client value as the backend passes both checks and gets
                            // AppType SEARCH.
                            node.AppType = AppType.SEARCH;
                            Log.Verbose("Search Provider: " + node.DisplayName + " was identified as enterprise search provider, its canvas app type was changed to ES ");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception stops the pass for the remaining nodes, while changes already made
                // to earlier nodes stay in place.
                Log.Warn("It was not possible to pimp canvas app type for enterprise search providers: " + e);
            }
        }

        /// <summary>
        /// Parse the menu info.
        /// </summary>
        /// <param name="reader">Xml Text Reader</param>
        /// <param name="nwbcConnection">Nwbc Connection instance </param>
        /// <param name="menuInfoName">name of the informer menu</param>
        private static void ParseMenuInfo(XmlReader reader, NwbcConnection nwbcConnection, string menuInfoName)
        {
            // Name of the most recent opening element; each text node is read against it, even
            // when the text follows a closing tag.
            string tag = null;
            // Consumes the reader up to the closing tag named menuInfoName, so the caller
            // continues after the section. The reader must be on a non-empty opening element, or
            // reading runs on to the end of input. XML errors are not caught here and reach the
            // caller's handlers.
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                        tag = reader.Name;
                        break;
                    case XmlNodeType.EndElement:
                        if (reader.Name != null && reader.Name.Equals(menuInfoName))
                        {
                            return;
                        }
                        break;
                    case XmlNodeType.Text:
                        switch (tag)
                        {
                            case ("MENU_EMPTY"):
                                // MENU_EMPTY counts only inside USER_MENU_INFO. The value X sets
                                // HasOnlySapMenu, and any other value leaves the flag as it was
                                // rather than clearing it.
                                if (menuInfoName.Equals(kUSER_MENU_INFO))
                                {
                                    bool menuIsEmpty = "X".Equals(reader.Value);
                                    if (menuIsEmpty)
                                        nwbcConnection.HasOnlySapMenu = true;
                                }
                                break;
                            case ("ANSWER_CACHABLE"):
                                // ANSWER_CACHABLE counts only inside SAP_MENU_INFO. The value X
                                // clears SapMenuIsInvalid, and any other value leaves it
                                // unchanged. FAVORITES_INFO sections match neither case and are
                                // read without effect.
                                if (menuInfoName.Equals(kSAP_MENU_INFO))
                                {
                                    bool menuIsValid = "X".Equals(reader.Value);
                                    if (menuIsValid)
                                        nwbcConnection.SapMenuIsInvalid = false;
                                }
                                break;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Parse the Side Panel or the Link Collections.
        /// </summary>
        /// <param name="reader">Xml Text Reader</param>
        /// <returns>List with side panel or link collections application IDs.</returns>
        private static List<string> ParseSidePanelOrLinkCollections(XmlTextReader reader)
        {
            // Stays null until the first ID is found, so a section without UNIQUE_ID text returns
            // null rather than an empty list.
            List<string> applicationIDs = null;
            bool isUniqueIdsSection = false;

            try
            {
                // Reads the shared reader until the first closing SIDE_PANELS or LINK_COLLECTIONS
                // tag, whichever section was opened, and leaves the reader on that tag for the
                // caller.
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Document:
                            break;
                        case XmlNodeType.Element:
                            // Text is collected only between an opening UNIQUE_ID and the next
                            // closing tag of any name, which ends the span.
                            if (kABAPXML_UNIQUE_ID.Equals(reader.Name))
                                isUniqueIdsSection = true;
                            break;
                        case XmlNodeType.EndElement:
                            if ("SIDE_PANELS".Equals(reader.Name) || "LINK_COLLECTIONS".Equals(reader.Name))
                                return applicationIDs;
                            isUniqueIdsSection = false;
                            break;
                        case XmlNodeType.Text:
                            if (isUniqueIdsSection)
                            {
                                if (applicationIDs == null)
                                    applicationIDs = new List<string>();
                                // For example, two nested items with UNIQUE_ID A and B yield the
                                // list A, B in document order, and duplicate IDs are kept.
                                applicationIDs.Add(reader.Value);
                            }
                            break;
                    }
                }
            }
            catch (XmlException e)
            {
                // On malformed XML the IDs gathered so far are returned, and the caller resumes
                // reading from wherever the reader stopped.
                Log.LogException(e, "Failed to parse SidePanels/LinkCollections sub-part inside XML");

            }
            return applicationIDs;
        }

        /// <summary>
        /// Parse the Side Panel or the Link Collections.
        /// </summary>
        /// <param name="reader">Xml Text Reader</param>
        /// <returns>List with side panel or link collections application IDs.</returns>
        private static List<string> ParseSidePanelOrLinkCollections(XmlReader reader)
        {
            // Same steps as the XmlTextReader overload; overload resolution selects this one when
            // the caller's reader is typed as XmlReader.
            List<string> applicationIDs = null;
            bool isUniqueIdsSection = false;
            try
            {
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Document:
                            break;
                        case XmlNodeType.Element:
                            if (kABAPXML_UNIQUE_ID.Equals(reader.Name))
                                isUniqueIdsSection = true;
                            break;
                        case XmlNodeType.EndElement:
                            if ("SIDE_PANELS".Equals(reader.Name) || "LINK_COLLECTIONS".Equals(reader.Name))
                                return applicationIDs;
                            // Clearing on every other closing tag means text that sits outside a
                            // UNIQUE_ID element, for example in a sibling tag, is not collected.
                            isUniqueIdsSection = false;
                            break;
                        case XmlNodeType.Text:
                            if (isUniqueIdsSection)
                            {
                                if (applicationIDs == null)
                                    applicationIDs = new List<string>();
                                applicationIDs.Add(reader.Value);
                            }
                            break;
                    }
                }
            }
            catch (XmlException e)
            {
                // The partial list, or null, is returned, and the caller keeps reading from the
                // reader's current position.
                Log.LogException(e, "Failed to parse SidePanels/LinkCollections sub-part inside XML");
            }
            return applicationIDs;
        }


        /// <summary>
        /// Parse the given parameters into a Navigation Node.
        /// </summary>
        /// <param name="inParams">Map with XML tags</param>
        /// <param name="connection">Nwbc Connection isntance</param>
        /// <returns>Navigation Node</returns>
        public static NavigationNode ParseNode(Dictionary<string, string> inParams, Connection connection)
        {
            // Entry point for callers that hold a tag map outside a tree parse; nodes built here
            // get the Unknown tree type.
            return ParseNode(inParams, connection, NavigationNodeType.Unknown);
        }

        /// <summary>
        /// Parse the given parameters into a Navigation Node.
        /// </summary>
        /// <param name="inParams">Map with XML tags</param>
        /// <param name="connection">Nwbc Connection isntance</param>
        /// <param name="type">Naivgation Node type</param>
        /// <returns>Navigation Node</returns>
        private static NavigationNode ParseNode(IDictionary<string, string> inParams, Connection connection, NavigationNodeType type)
        {
            // REPORT_TYPE is required because it decides between folder and leaf. Without it the
            // item is logged and null is returned, which Parse treats as a dropped item.
            if (!inParams.ContainsKey("REPORT_TYPE"))
            {
                Log.Error("NwbcRuntime: Waw! No type for ABAP NODE");
                return null;
            }
            // Items without UNIQUE_ID get a generated ID such as "NAV:<guid>", which is new on
            // every parse.
            string uID = (inParams.ContainsKey(kABAPXML_UNIQUE_ID)) ?
                inParams[kABAPXML_UNIQUE_ID] : "NAV:" + Guid.NewGuid().ToString();

            // Only the exact value FL yields a folder, and every other report type yields a leaf.
            // The same report type is also passed to SetAppType in the loop below.
            NavigationNode newNode = (!kABAPXML_REPORTTYPE_FL.Equals(inParams["REPORT_TYPE"]))
                ? (NavigationNode)new NavigationLeaf(connection, uID, type)
                : (NavigationNode)new NavigationFolder(connection, uID, type);
            // Each collected tag is mapped on its own. Tags listed with a bare break are
            // recognized but ignored, so they do not trigger the unknown-tag warning in the
            // default case.
            foreach (KeyValuePair<String, String> pair in inParams)
            {
                switch (pair.Key)
                {
                    case "REPORT_TYPE":
                        newNode.SetAppType(pair.Value);
                        break;
                    case "DESCRIPTION":
                        newNode.SetDescription(pair.Value);
                        break;
                    case ("TEXT"):
                        newNode.SetDisplayName(pair.Value);
                        break;
                    // Already used as the node ID in the constructor above.
                    case kABAPXML_UNIQUE_ID:
                        break;
                    case ("URL"):
                        string url = pair.Value;
                        // Backslashes become forward slashes before the URL is stored; for
                        // example, a\b\c becomes a/b/c.
                        if (url.Contains("\\"))
                        {
                            url = url.Replace("\\", "/");
                        }
                        newNode.SetUrl(url);
                        break;
                    case "AGR_NAME":
                        newNode.SetAgrName(pair.Value);
                        break;
                    case "APPLICATION_ALIAS":
                        break;
                    case "CLIENT_TYPE":
                        break;
                    case ("OBJECT_ID"):
                        newNode.SetObjectId(pair.Value);
                        break;
                    case ("PARENT_ID"):
                        newNode.SetParentId(pair.Value);
                        break;
                    case ("ORIGIN_ID"):
                        newNode.SetOriginId(pair.Value);
                        break;
                    case ("MENU_LEVEL"):
                        newNode.SetMenuLevel(pair.Value);
                        break;
                    case ("SORT_ORDER"):
                        newNode.SetSortOrder(pair.Value);
                        break;
                    case ("TARGET_SYSTEM"):
                        newNode.SetTargetSystem(pair.Value);
                        break;
                    case ("REF_ID"):
                        newNode.SetRefId(pair.Value);
                        break;
                    case "NWBC_CONTEXT":
                        break;
                    case ("ICON"):
                        newNode.SetServerDefinedIconURL(pair.Value);
                        break;
                    case ("ICON_FOR_SERVICE_MAP"):
                        newNode.SetServiceMapIconURL(pair.Value);
                        break;
                    case ("IS_HIDDEN"):
                        // Boolean tags are true only for the exact value X; any other value,
                        // including lowercase x, sets false.
                        newNode.SetHidden("X".Equals(pair.Value));
                        break;
                    case ("IS_DISABLED"):
                        newNode.SetDisabled("X".Equals(pair.Value));
                        break;
                    case ("IS_EMPHASIZED"):
                        newNode.SetEmphasized("X".Equals(pair.Value));
                        break;
                    case "IS_REPORT":
                        // Is Report is not used at the moment
                        break;
                    case "IS_NEW_CREATE":
                        // Is New Create is not used at the moment
                        break;
                    case "IS_HOME_PAGE":
                        // Is Home Page
                        newNode.SetHomePage("X".Equals(pair.Value));
                        break;
                    case "FOR_PRINT":
                        // is for Print is not used at the moment
                        break;
                    case ("IS_SERVICE_MAP"):
                        newNode.SetServiceMap("X".Equals(pair.Value));
                        break;
                    case "SINGLE_TOP_LEVEL":
                        newNode.SetSingleTopLevel("X".Equals(pair.Value));
                        break;
                    case "IS_TOP_LEVEL":
                        // Is Top Level is not used at the moment
                        break;
                    case "HAS_CHILDREN":
                        newNode.SetHasChildren("X".Equals(pair.Value));
                        break;
                    case "DONT_CACHE":
                        break;
                    case ("LINK_COLLECTION"):
                        newNode.SetLinkCollection("X".Equals(pair.Value));
                        break;
                    case ("INHERITED"):
                        break;
                    case ("MENU_ENTRY"):
                        newNode.SetMenuEntry("X".Equals(pair.Value));
                        break;
                    case "FORCE_SAPGUI":
                        break;
                    case "URL_BASE":
                    case "URL_HASH":
                        break;
                    case "IS_SIDE_PANEL":
                        newNode.SetSidePanel("X".Equals(pair.Value));
                        break;
                    case "IS_SELDOMLY_USED":
                        newNode.SetRarelyUsed("X".Equals(pair.Value));
                        break;
                    case "IS_SEARCH":
                        break;
                    case "IS_FORCE_DIRTY":
                        break;
                    case ("CHILDREN_NOT_LOADED"):
                        newNode.SetChildrenIsNotLoaded("X".Equals(pair.Value));
                        break;
                    case ("WINDOW_MODE"):
                        LsapiNavMode navMode;
                        // NEW_APP_WINDOW maps to LSAPI_NEW_APP, and both NEW_APP_WITHOUT_NWBC and
                        // NEW_EXTERNAL_WINDOW map to LSAPI_NEW_EXTERNAL_WINDOW. Any other value is
                        // logged and leaves the node's navigation mode untouched.
                        switch (pair.Value)
                        {
                            case ("NEW_APP_WINDOW"):
                                navMode = LsapiNavMode.LSAPI_NEW_APP;
                                break;
                            case ("NEW_APP_WITHOUT_NWBC"):
                            case ("NEW_EXTERNAL_WINDOW"):
                                navMode = LsapiNavMode.LSAPI_NEW_EXTERNAL_WINDOW;
                                break;
                            default:
                                Log.Error(" NwbcRuntime: NavigationNode: Unknown Window Mode: [" + pair.Value + "]");
                                navMode = LsapiNavMode.LSAPI_DID_NOT_SET;
                                break;
                        }
                        if (navMode != LsapiNavMode.LSAPI_DID_NOT_SET)
                            newNode.SetNavigationMode(navMode);
                        break;
                    case ("SM59_RFC_DEST_NAME"):
                    case ("SM59_RFC_DESTINATION_NAME"):
                        // Both spellings fill the same property, so when an item carries both,
                        // whichever the map yields later wins.
                        newNode.RfcDestinationSystemName = pair.Value;
                        break;
                    case ("APP_ID"):
                        // Application Id - not used at the moment
                        break;
                    default:
                        // Unrecognized tags are logged as a warning but do not stop the node from
                        // being built.
                        Log.Warn("NwbcRuntime: Unknown Type in XML from ABAP system! The name for this NODE is [" + pair.Key + "]");
                        break;
                }
            }
            // An item with no TEXT tag, or with an empty TEXT element that produced no text, gets
            // this fallback name.
            if (newNode.DisplayName == null)
                newNode.SetDisplayName("No Title");
            return newNode;
        }
    }
}
