/*
 * Recursive-descent parsing of portal navigation web-service responses. One method extracts a
 * navigation URL prefix string; the other builds a PortalNavigationTree of PortalNavigationNode
 * objects with their attributes, collections and links. Each helper receives the shared
 * forward-only XmlTextReader, reads the subtree it owns and returns when it meets its own closing
 * tag. That leaves the reader there, so the caller's next Read continues with the following
 * sibling. Because subtrees are handed off as soon as their start tag is seen, nested names such
 * as title or id cannot overwrite the parent's values. Every reader-driven method logs an
 * XmlException and returns null, and the list builders skip null items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.portal.parser
{
    //---------------------------------------------------------------------------------------------
    //                                    PortalNavigationWSParser
    //---------------------------------------------------------------------------------------------

    public class PortalNavigationWSParser
    {
        #region Fields

        /// <summary>
        /// Private constructor: the class is used only through its static methods.
        /// </summary>
        private PortalNavigationWSParser() { }

        #endregion


        #region Public Methods

        /// <summary>
        /// Parses the navigation URL prefix response
        /// </summary>
        /// <param name="xml">Response from web service</param>
        /// <returns>String: the navigation URL prefix</returns>
        public static string ParseNavigationUrlPrefixResponse(string xml)
        {
            // Doubles as a state flag. It stays null until the getNavigationURLPrefixResponse
            // element is found, then becomes an empty string, and only after that is text under
            // navigationPrefixMode0 accepted. The method therefore returns null if that response
            // element never appears or the XML is malformed, and an empty string if it appears
            // without a prefix. Otherwise it returns the prefix text; for example,
            // <getNavigationURLPrefixResponse><navigationPrefixMode0>/p</navigationPrefixMode0></getNavigationURLPrefixResponse>
            // gives /p.
            string navigationUrlPrefix = null;
            try
            {
                using (var reader = new XmlTextReader(new StringReader(xml)))
                {
                    reader.DtdProcessing = DtdProcessing.Ignore;
                    string local = null;

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Document:
                                // just goto next node
                                break;
                            case XmlNodeType.Element:
                                // look if its a node that can be ignored.
                                local = reader.LocalName;

                                // the method with name NavigationUrlPrefix has a 'getNavigationURLPrefixResponse'
                                if ("getNavigationURLPrefixResponse".Equals(local))
                                    navigationUrlPrefix = "";

                                break;
                            case XmlNodeType.EndElement:
                                // a XML end node.
                                break;
                            case XmlNodeType.Text:
                                // a XML text node. Since we are in the element navigationPrefixMode0
                                // the value for the navigationUrlPrefix is here

                                if (null == navigationUrlPrefix)
                                {
                                    // ignore unless we have the element we want.
                                    break;
                                }

                                switch (local)
                                {
                                    // get the information from the node
                                    case "navigationPrefixMode0":
                                        navigationUrlPrefix = reader.Value;
                                        break;
                                }
                                break;
                        }

                    }
                    return navigationUrlPrefix;
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, "NwbcRuntime: Portal -> NavigationUrlPrefixResponse Failed to parse XML! Server provides the following 'XML' data:[[[\r\n" + xml + "\r\n]]]");
            }
            return null;
        }


        /// <summary>
        /// Parses a navigation tree from a string
        /// </summary>
        /// <param name="xml">Response of web service</param>
        /// <returns>PortalNavigationTree: the parsed navigation
        /// tree </returns>
        public static PortalNavigationTree ParseNavigationTree(string xml)
        {
            try
            {
                using (var reader = new XmlTextReader(new StringReader(xml)))
                {
                    reader.DtdProcessing = DtdProcessing.Ignore;
                    // Stays null unless a navigationTree element appears; in that case null is
                    // what the method returns.
                    PortalNavigationTree result = null;
                    string local = null;
                    // Version text is collected wherever it occurs, but it is passed to the tree
                    // only when the navigationTree start tag is read. Only a version element that
                    // precedes navigationTree reaches the result.
                    string version = null;

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                local = reader.LocalName;
                                // A rootNodes element seen before navigationTree is not parsed.
                                // Inside the tree, ParsePortalNavigationNodes consumes the whole
                                // rootNodes subtree and numbers top-level nodes as level 1.
                                if ("navigationTree".Equals(local))
                                    result = new PortalNavigationTree(version);
                                else if ("rootNodes".Equals(local) && result != null)
                                    result.RootNodes = ParsePortalNavigationNodes(reader, "rootNodes", reader.Depth, 1);

                                break;
                            case XmlNodeType.Text:
                                if ("version".Equals(local))
                                {
                                    version = reader.Value;
                                    // continue jumps straight to the next node, so a version value
                                    // is never also checked against the tree fields below.
                                    continue;
                                }

                                // Text that arrives before the tree object exists, other than
                                // version, is ignored.
                                if (null == result)
                                    continue;

                                switch (local)
                                {
                                    case "cacheLifeTime":
                                        result.CacheLifeTime = reader.Value; ;
                                        break;
                                    case "lastModification":
                                        result.LastModification = reader.Value;
                                        break;
                                }

                                break;
                        }
                    }

                    return result;
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, "NwbcRuntime: Portal -> NavigationTree Failed to parse XML! Server provides the following 'XML' data:[[[\r\n" + xml + "\r\n]]]");
            }
            return null;
        }


        /// <summary>
        /// Collects NavigationNode elements until the end tag named endNodeName, giving each one
        /// the supplied level. Nested childNodes are consumed inside ParsePortalNavigationNode, so
        /// the end tag matched here belongs to this list. Returns null if the input ends first or
        /// the XML is malformed.
        /// </summary>
        private static List<PortalNavigationNode> ParsePortalNavigationNodes(XmlTextReader reader, string endNodeName, int depth, int level)
        {
            try
            {
                List<PortalNavigationNode> result = new List<PortalNavigationNode>();

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if ("NavigationNode".Equals(reader.LocalName))
                            {
                                // Nodes that come back null are left out of the list.
                                PortalNavigationNode portalNavigationNode = ParsePortalNavigationNode(reader, reader.Depth, level);
                                if (portalNavigationNode != null)
                                    result.Add(portalNavigationNode);
                            }
                            break;

                        case XmlNodeType.EndElement:
                            if (endNodeName == reader.LocalName)
                                return result;
                            break;
                    }
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, "NwbcRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes");
            }
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive comparison: only the string true counts, so True or TRUE give
        /// false.
        /// </summary>
        private static bool IsTrueValue(string value)
        {
            return value != null && value == "true";
        }

        /// <summary>
        /// Anything that is not exactly true, including null and the empty string, counts as false.
        /// </summary>
        private static bool IsFalseValue(string value)
        {
            return !IsTrueValue(value);
        }

        /// <summary>
        /// Accepts the priority strings 0 and 0.0 only.
        /// </summary>
        private static bool IsHomepage(string value)
        {
            return value != null && (value == "0" || value == "0.0");
        }

        internal static PortalNavigationNode ParsePortalNavigationNode(XmlTextReader reader, int depth, int level)
        {
            return ParsePortalNavigationNode(reader, depth, level, "NavigationNode");
        }



        /// <summary>
        /// Builds one node from the reader positioned just after its start tag and returns it at
        /// the end tag named nodeName. Returns null if the input ends first or the XML is
        /// malformed. Child elements that carry subtrees are handed to helpers; the text of simple
        /// children is mapped by the last element name seen.
        /// </summary>
        internal static PortalNavigationNode ParsePortalNavigationNode(XmlTextReader reader, int depth, int level, string nodeName)
        {
            // Declared outside the try so the finally block can attach it. Because result is an
            // object reference, that assignment is visible in the node being returned.
            List<PortalNavigationNode> childNodes = null;
            PortalNavigationNode result = new PortalNavigationNode(level);
            try
            {
                string local = null;
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        // we only parse the beginning node '<>'
                        case XmlNodeType.Element:
                            local = reader.LocalName;
                            switch (local)
                            {
                                case "additionalAttributes":
                                    // An empty additionalAttributes element produces no end tag,
                                    // so it must not reach a helper that reads until one.
                                    if (!reader.IsEmptyElement)
                                    {
                                        List<PortalKeyValueEntry> additionalAttributes = ParsePortalKeyValueEntries(reader, "additionalAttributes", reader.Depth);
                                        // Maps the parsed attribute entries straight onto this
                                        // node's flags and types.
                                        ParseNavAttrKeyValueEntry(additionalAttributes, result);
                                    }
                                    break;
                                case "childNodes":
                                    // Children get level + 1. Any childNodes element, even an
                                    // empty one, produces a list, and the finally block then
                                    // forces HasChildren to true. For example, hasChildren false
                                    // plus an empty childNodes element gives HasChildren true with
                                    // zero children.
                                    if (reader.IsEmptyElement)
                                        childNodes = new List<PortalNavigationNode>(0);
                                    else
                                        childNodes = ParsePortalNavigationNodes(reader, "childNodes", reader.Depth, level + 1);
                                    break;
                                case "navigationCollections":
                                    // Empty navigationCollections elements are skipped for the
                                    // same end-tag reason.
                                    if (!reader.IsEmptyElement)
                                        result.NavigationCollections = ParsePortalNavigationCollections(reader, "navigationCollections", reader.Depth);
                                    break;
                            }
                            break;
                        // end check the ending tag
                        case XmlNodeType.EndElement:
                            // check if the node '</>' that we found is actaully the end of our NavigationNode
                            if (nodeName.Equals(reader.LocalName))
                                return result;
                            // Clearing the name after each end tag keeps text that follows a
                            // closing tag from being taken as that element's value.
                            local = null;
                            break;
                        // text node
                        case XmlNodeType.Text:
                            switch (local)
                            {
                                case "id":
                                    result.Id = reader.Value;
                                    break;
                                case "nodeURI":
                                    result.NodeUri = reader.Value;
                                    break;
                                case "title":
                                    result.Title = reader.Value;
                                    break;
                                // Any targetId text also marks the node as the homepage.
                                case "targetId":
                                    result.TargetId = reader.Value;
                                    result.IsHomepage = true;
                                    break;
                                case "hasChildren":
                                    // Only an exact true sets the flag here, and the finally block
                                    // may still set it to true afterwards.
                                    result.HasChildren = IsTrueValue(reader.Value);
                                    break;
                            }
                            break;
                    }
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, "NwbcRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes");
            }
            finally
            {
                // Runs before the return value leaves the method, so the node handed back already
                // carries its children.
                if (childNodes != null)
                {
                    result.ChildNodes = childNodes;
                    result.HasChildren = true;
                }
            }
            return null;
        }

        /// <summary>
        /// Translates portal attribute entries into node properties. Each entry is tested against
        /// the chain in order, and only the first matching branch applies. The boolean flags are
        /// only ever set to true here, so a later false entry never clears an earlier true one. A
        /// null collection, as returned by a failed ParsePortalKeyValueEntries call, is ignored.
        /// </summary>
        private static void ParseNavAttrKeyValueEntry(IEnumerable<PortalKeyValueEntry> additionalAttributes, PortalNavigationNode result)
        {
            if (additionalAttributes == null)
                return;

            foreach (PortalKeyValueEntry kvp in additionalAttributes)
            {
                string key = kvp.Key;
                string value = kvp.Value;

                // Both the com.sapportals and com.sap spellings of Invisible set Hidden.
                if (key == "com.sap.portal.navigation.IsLeaf" && IsTrueValue(value))
                    result.IsLeaf = true;
                else if (key == "com.sapportals.portal.navigation.Invisible" && IsTrueValue(value))
                    result.Hidden = true;
                else if (key == "com.sap.portal.navigation.Invisible" && IsTrueValue(value))
                    result.Hidden = true;
                else if (key == "com.sap.portal.navigation.MergeId")
                {
                    // Only the exact value PORTAL_PERSONALIZATION marks a personalization node.
                    if (kvp.Value == "PORTAL_PERSONALIZATION")
                        result.IsPersonalizationNode = true;
                }
                else if (key == "com.sap.portal.navigation.Priority" && IsHomepage(value))
                {
                    // A priority of 0 or 0.0 is only logged and has no effect on the node.
                    Log.Debug("Ignoring com.sap.portal.navigation.Priority=%s", key);
                }
                else if (key == "com.sapportals.portal.navigation.Priority" && IsHomepage(value))
                {
                    Log.Debug("Ignoring com.sapportals.portal.navigation.Priority=%s", key);
                }
                else if (key == "com.sapportals.portal.navigation.FolderEntry" && IsTrueValue(value))
                {
                    // FolderEntry and clicklaunch settings are reported as warnings only and
                    // change nothing on the node.
                    Log.Warn("FolderEntry=true not considered in navigation tree!");
                }
                else if (key == "com.sap.portal.navigation.detailedtree.clicklaunch" && IsFalseValue(value))
                {
                    Log.Warn("detailedtree.clicklaunch=false not considered in navigation tree!");
                }
                else if (key == "com.sap.portal.navigation.ShowType" && value == "1")
                    result.MyShowType = PortalNavigationNode.ShowType.ShowExternal;
                else if (key == "CodeLink" && !String.IsNullOrEmpty(value))
                {
                    // CodeLink values are compared case-insensitively. A non-empty value other
                    // than the transaction or Fiori integrator maps to NotSpecified, while an
                    // empty or missing value leaves IviewType untouched.
                    switch (value.ToLowerInvariant())
                    {
                        case "com.sap.portal.appintegrator.sap.transaction":
                            result.IviewType = PortalNavigationNode.IviewTypes.Transaction;
                            break;
                        case "com.sap.portal.appintegrator.sap.fiori":
                            result.IviewType = PortalNavigationNode.IviewTypes.Fiori;
                            break;
                        default:
                            result.IviewType = PortalNavigationNode.IviewTypes.NotSpecified;
                            break;
                    }

                }
                else if (key == "Technique" && !String.IsNullOrEmpty(value))
                {
                    // Technique works the same way: ssf and ssd in any case map to their enum
                    // values, and other non-empty text maps to NotSpecified.
                    switch (value.ToLowerInvariant())
                    {
                        case "ssf":
                            result.TransactionTechnique = PortalNavigationNode.TransactionTechniques.SSF;
                            break;
                        case "ssd":
                            result.TransactionTechnique = PortalNavigationNode.TransactionTechniques.SSD;
                            break;
                        default:
                            result.TransactionTechnique = PortalNavigationNode.TransactionTechniques.NotSpecified;
                            break;
                    }
                }

            }
        }

        /// <summary>
        /// Static, so it keeps every collection id seen by any parse for the lifetime of the
        /// process. This class only adds to it, and duplicate ids collapse into one entry.
        /// </summary>
        private static readonly HashSet<string> CollectionIds = new HashSet<string>();

        /// <summary>
        /// Collects CollectionMapEntry elements until the end tag named endNodeName. If that end
        /// tag sits at a depth other than the one the caller recorded for the start tag, the method
        /// returns null instead of the list.
        /// </summary>
        private static List<PortalCollectionMapEntry> ParsePortalNavigationCollections(XmlReader reader, string endNodeName, int depth)
        {
            try
            {
                List<PortalCollectionMapEntry> result = new List<PortalCollectionMapEntry>();

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if ("CollectionMapEntry".Equals(reader.LocalName))
                            {
                                // The entry parser consumes up to its own CollectionMapEntry end
                                // tag, and null entries are dropped.
                                PortalCollectionMapEntry portalCollectionMapEntry = ParsePortalCollectionMapEntryNode(reader, "CollectionMapEntry", reader.Depth);
                                if (portalCollectionMapEntry != null)
                                    result.Add(portalCollectionMapEntry);
                            }
                            break;

                        case XmlNodeType.EndElement:
                            if (endNodeName == reader.LocalName)
                            {
                                if (reader.Depth != depth)
                                    return null;
                                return result;
                            }
                            break;
                    }
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, "NwbcRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes");
            }
            return null;
        }

        /// <summary>
        /// Reads one CollectionMapEntry. The collection child is parsed as a subtree, and
        /// collectionId text is stored on the entry and also recorded in the static CollectionIds
        /// set. Returns the entry at its end tag, or null if the input ends first or the XML is
        /// malformed.
        /// </summary>
        private static PortalCollectionMapEntry ParsePortalCollectionMapEntryNode(XmlReader reader, string endNodeName, int depth)
        {
            try
            {
                PortalCollectionMapEntry result = new PortalCollectionMapEntry();
                string local = null;

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        // we only parse the beginning node '<>'
                        case XmlNodeType.Element:
                            local = reader.LocalName;

                            if ("collection".Equals(local))
                            {
                                result.Collection = ParsePortalCollection(reader, "collection", reader.Depth);
                            }
                            break;

                        // end check the ending tag
                        case XmlNodeType.EndElement:
                            if (endNodeName == reader.LocalName)
                                return result;
                            break;

                        // text node
                        case XmlNodeType.Text:
                            if ("collectionId".Equals(local))
                            {
                                result.CollectionId = reader.Value;
                                CollectionIds.Add(result.CollectionId);
                            }
                            break;
                    }
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, "NwbcRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes");
            }
            return null;
        }

        /// <summary>
        /// Builds a PortalNavigationCollection from its title, type and links children and returns
        /// it at the collection end tag. Title and type start as empty strings, so a missing or
        /// empty element yields an empty string. The links list stays null when that element is
        /// absent or empty.
        /// </summary>
        private static PortalNavigationCollection ParsePortalCollection(XmlReader reader, string endNodeName, int depth)
        {
            try
            {
                string local = null;
                List<PortalNavigationLink> navigationLinks = null;
                string title = "";
                string type = "";

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        // we only parse the beginning node '<>'
                        case XmlNodeType.Element:
                            local = reader.LocalName;
                            switch (local)
                            {
                                case "links":
                                    // Empty links elements are skipped because they give
                                    // ParsePortalLinks no end tag to stop at.
                                    if (!reader.IsEmptyElement)
                                        navigationLinks = ParsePortalLinks(reader, "links", reader.Depth);
                                    break;
                                case "title":
                                    if (reader.IsEmptyElement)
                                        title = "";
                                    break;
                                case "type":
                                    if (reader.IsEmptyElement)
                                        type = "";
                                    break;
                                default:
                                    // Unrecognized children are logged and otherwise ignored;
                                    // their text is dropped because only title and type text is
                                    // read.
                                    Log.Debug("Unknown XML Node: [" + local + "]");
                                    break;
                            }

                            break;
                        // end check the ending tag
                        case XmlNodeType.EndElement:
                            if (endNodeName == reader.LocalName)
                            {
                                PortalNavigationCollection r = new PortalNavigationCollection(type, title, navigationLinks);
                                return r;
                            }
                            break;
                        // text node
                        case XmlNodeType.Text:
                            if ("title".Equals(local))
                                title = reader.Value;
                            else if ("type".Equals(local))
                                type = reader.Value;
                            break;
                    }
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, "NwbcRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes");
            }
            return null;
        }

        /// <summary>
        /// Collects NavigationLink elements until the endNodeName end tag; if that tag is at a
        /// different depth from the start, the method returns null. Empty NavigationLink elements
        /// are skipped, since the link parser would otherwise read past them looking for an end
        /// tag.
        /// </summary>
        private static List<PortalNavigationLink> ParsePortalLinks(XmlReader reader, string endNodeName, int depth)
        {
            try
            {
                List<PortalNavigationLink> result = new List<PortalNavigationLink>();

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if ("NavigationLink".Equals(reader.LocalName) && !reader.IsEmptyElement)
                            {
                                PortalNavigationLink portalNavigationLink = ParsePortalNavigationLink(reader, "NavigationLink", reader.Depth);
                                if (portalNavigationLink != null)
                                    result.Add(portalNavigationLink);
                            }
                            break;

                        case XmlNodeType.EndElement:
                            if (endNodeName == reader.LocalName)
                            {
                                if (reader.Depth != depth)
                                    return null;
                                return result;
                            }
                            break;
                    }
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, "NwbcRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes -> Links");
            }
            return null;
        }

        /// <summary>
        /// Reads one NavigationLink and returns it at its end tag. Text that appears before any
        /// child element aborts the link with null, which ParsePortalLinks then drops.
        /// </summary>
        private static PortalNavigationLink ParsePortalNavigationLink(XmlReader reader, string endNodeName, int depth)
        {
            try
            {
                PortalNavigationLink result = new PortalNavigationLink();
                string local = null;

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        // we only parse the beginning node '<>'
                        case XmlNodeType.Element:
                            local = reader.LocalName;
                            switch (local)
                            {
                                case "additionalAttributes":
                                    // An empty additionalAttributes element still yields an empty
                                    // list, so the property is non-null whenever the element is
                                    // present.
                                    if (reader.IsEmptyElement)
                                        result.AdditionalAttributes = new List<PortalKeyValueEntry>(0);
                                    else
                                        result.AdditionalAttributes = ParsePortalKeyValueEntries(reader, "additionalAttributes", reader.Depth);
                                    break;
                                default:
                                    // ignore unknown XML nodes
                                    break;
                            }
                            break;
                        // end check the ending tag
                        case XmlNodeType.EndElement:
                            if (endNodeName == reader.LocalName)
                                return result;
                            break;
                        // text node
                        case XmlNodeType.Text:
                            if (local == null)
                                return null;
                            switch (local)
                            {
                                case "id":
                                    result.Id = reader.Value;
                                    break;
                                case "showType":
                                    // If the text is not an integer, TryParse stores 0 in
                                    // ShowType.
                                    Int32.TryParse(reader.Value, out result.ShowType);
                                    break;
                                case "title":
                                    result.Title = reader.Value;
                                    break;
                                case "nodeURI":
                                    result.NodeUri = reader.Value;
                                    break;
                                default:
                                    // ingore this, since there are some NavigationNodes inside the NavigationLink
                                    Log.Debug("Ups!!!! Unknown XML tag...");
                                    break;
                            }
                            break;
                    }
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, "NwbcRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes");
            }
            return null;
        }

        /// <summary>
        /// Collects KeyValueEntry elements until the end tag named endNodeName; entries that come
        /// back null, such as those without a name, are dropped. Unlike the collection and link
        /// lists, the closing tag's depth is not checked.
        /// </summary>
        private static List<PortalKeyValueEntry> ParsePortalKeyValueEntries(XmlReader reader, string endNodeName, int depth)
        {
            try
            {
                List<PortalKeyValueEntry> result = new List<PortalKeyValueEntry>();

                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if ("KeyValueEntry".Equals(reader.LocalName))
                            {
                                PortalKeyValueEntry portalKeyValueEntry = ParsePortalKeyValueEntryNode(reader, reader.Depth);
                                if (portalKeyValueEntry != null)
                                    result.Add(portalKeyValueEntry);
                            }
                            break;

                        case XmlNodeType.EndElement:
                            if (endNodeName == reader.LocalName)
                                return result;
                            break;
                    }
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, "NwbcRuntime: Portal -> Error during Parsing NavigationTree -> NavigationNodes");
            }
            return null;
        }

        /// <summary>
        /// Reads one KeyValueEntry, taking name text as the key and value text as the value
        /// according to the last start element seen. At the KeyValueEntry end tag it returns null
        /// if that tag is at a different depth or no name was read. A missing value is allowed and
        /// stays null.
        /// </summary>
        private static PortalKeyValueEntry ParsePortalKeyValueEntryNode(XmlReader reader, int depth)
        {
            try
            {
                string local = null;
                string key = null;
                string value = null;
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        // we only parse the beginning node '<>'
                        case XmlNodeType.Element:
                            local = reader.LocalName;
                            break;

                        // end check the ending tag
                        case XmlNodeType.EndElement:
                            if ("KeyValueEntry".Equals(reader.LocalName))
                            {
                                if (reader.Depth != depth)
                                    return null;
                                if (key == null)
                                    return null;
                                return new PortalKeyValueEntry(key, value);
                            }
                            break;
                        // text node
                        case XmlNodeType.Text:
                            switch (local)
                            {
                                case "name":
                                    key = reader.Value;
                                    break;
                                case "value":
                                    value = reader.Value;
                                    break;
                                // Text that arrives before any child element, when the element
                                // name is still null, also lands here.
                                default:
                                    // ignore unknown XML nodes
                                    Log.Debug("NwbcRuntime: Portal: Unknown XML Node in PortalKeyValueEntry = '" + local + "'");
                                    break;
                            }
                            break;
                    }
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, "NwbcRuntime: Portal -> Error during Parsing KeyValueEntry");
            }
            return null;

        }

        #endregion

    }

}
