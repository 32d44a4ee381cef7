/*
 * Turns a portal navigation-resolution XML response into navigation results. Parse streams the XML
 * and gives each requestedNode element to PortalNavigationWSParser. It then appends the caller's
 * parameters to that node's URI and wraps the node in a PortalNode inside a cacheable result.
 * ParseIViewName returns the text that follows an IviewName element. Error builds a result that
 * carries only error text. In both parsers, an XmlException is logged and the method returns null
 * instead of throwing.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.navigation.portal.parser;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.portal
{
    internal class PortalNavigationResolvingResult : NavigationResolvingResult
    {
        /// <summary>
        /// Returns null when the XML has no requestedNode element or is malformed. Every
        /// requestedNode replaces the result, so if there are several, the last one wins.
        /// </summary>
        public static NavigationResolvingResult Parse(string xml, Connection connection, string escapedParmeters, bool isObnScenario)
        {
            NavigationResolvingResult result = null;
            XmlTextReader reader = null;
            StringReader sr = null;
            try
            {
                sr = new StringReader(xml);
                using (reader = new XmlTextReader(sr))
                {
                    // DTDs are ignored rather than processed, so a DOCTYPE in the response does
                    // not stop the read loop.
                    reader.DtdProcessing = DtdProcessing.Ignore;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                if (reader.LocalName == "requestedNode")
                                {
                                    var node = PortalNavigationWSParser.ParsePortalNavigationNode(reader, 1, 1, "requestedNode");
                                    if (!string.IsNullOrEmpty(escapedParmeters))
                                    {
                                        // The branches are tested in order.
                                        // "ApplicationParameter=…" outside an OBN scenario is
                                        // appended still escaped. Text containing PARAM%3d or
                                        // "applicationparameter" is URL-decoded first. Text
                                        // without "dynamicparameter=" is wrapped as a
                                        // DynamicParameter value. Anything else is appended
                                        // unchanged.
                                        if (escapedParmeters.ToLowerInvariant().Contains("applicationparameter=") && !isObnScenario)
                                        {
                                            node.NodeUri += "&" + escapedParmeters;
                                        }
                                        else if (
                                            escapedParmeters.Contains("PARAM%3d") ||
                                            escapedParmeters.ToLowerInvariant().Contains("applicationparameter"))
                                            node.NodeUri += "&" + ConvertUtils.UrlDecode(escapedParmeters);
                                        else if (
                                            !escapedParmeters.ToLowerInvariant().Contains("dynamicparameter="))
                                            node.NodeUri += "&DynamicParameter=" + escapedParmeters;
                                        else
                                            node.NodeUri += "&" + escapedParmeters;

                                        // NavMode is added only when parameters were supplied. Its
                                        // value is the numeric value of the node's show type.
                                        node.NodeUri += "&NavMode=" + ((int)node.MyShowType).ToString("d");
                                    }
                                    result = new PortalNavigationResolvingResult
                                    {
                                        TargetNode = new PortalNode(connection, node, null)
                                    };
                                    // Only successful parses are flagged cacheable. Error results
                                    // and null are not.
                                    result.Cacheable = true;
                                }
                                break;
                        }
                    }
                }
            }
            catch (XmlException e)
            {
                Log.LogException(e, "NwbcRuntime: Failed to parse NavigationResolvingResult XML");
            }
            finally
            {
                // Runs on every path, including after an exception. The null checks cover a
                // failure before the readers were created.
                reader?.Close();
                reader?.Dispose();
                sr?.Close();
                sr?.Dispose();
            }

            return result;
        }

        public static string ParseIViewName(string xml, Connection connection)
        {
            XmlTextReader reader = null;
            StringReader sr = null;
            try
            {
                sr = new StringReader(xml);
                using (reader = new XmlTextReader(sr))
                {
                    reader.DtdProcessing = DtdProcessing.Ignore;

                    // Set on the IviewName element so that the next Text node read is returned,
                    // even if that text sits after the element has closed.
                    bool found = false;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                if (reader.LocalName == "IviewName")
                                {
                                    found = true;
                                }
                                break;
                            case XmlNodeType.Text:
                                if (found)
                                {
                                    // Returning from inside the using block still runs the finally
                                    // block below.
                                    return reader.Value;
                                }
                                break;
                        }
                    }
                }
            }
            catch (XmlException e)
            {
                Log.LogException(e, "NwbcRuntime: Failed to parse NavigationResolvingResult XML");
            }
            finally
            {
                reader?.Close();
                reader?.Dispose();
                sr?.Close();
                sr?.Dispose();
            }

            // Reached when no text follows an IviewName element or when the XML is malformed.
            return null;
        }

        public static NavigationResolvingResult Error(string text)
        {
            return new PortalNavigationResolvingResult
            {
                ErrorText = text,
                TargetNode = null
            };
        }


        /// <summary>
        /// Portal results never carry a post body: the getter returns null and assignments are
        /// discarded.
        /// </summary>
        public override Postbody Postbody
        {
            get { return null; }
            set { }
        }
    }
}
