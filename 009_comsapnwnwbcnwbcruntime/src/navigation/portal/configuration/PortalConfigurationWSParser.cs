/*
 * Turns the XML response of a portal configuration web service into a PortalConfigurationWSParser
 * holding the cache-clean time, welcome message, language and a version-data dictionary. Parse
 * walks the document with one forward-only reader. When it reaches a versionData element it hands
 * that same reader to ParseVersionData, which consumes everything up to the matching end tag and
 * leaves the reader there for Parse to continue. Text values are matched to the most recently
 * opened element name. Both methods log an XmlException and return null instead of throwing it.
 */
using System.Collections.Generic;
using System.Xml;
using System.IO;

using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.portal.configuration
{
    /// <summary>
    /// Result holder filled by Parse; any field whose element is absent from the response stays
    /// null.
    /// </summary>
    public class PortalConfigurationWSParser
    {
        /// <summary>
        /// Last time the cache was cleaned.
        /// </summary>
        public string lastCacheCleaned { get; set; }

        /// <summary>
        /// Dictionary containig the version data of key/value pairs.
        /// </summary>
        public Dictionary<string, string> versionData { get; set; }

        /// <summary>
        /// The welcome message.
        /// </summary>
        public string welcomeMessage { get; set; }

        /// <summary>
        /// The current session language.
        /// </summary>
        public string language { get; set; }

        /// <summary>
        /// Returns null when the XML is malformed. A well-formed document with none of the expected
        /// elements yields an instance whose fields are all null.
        /// </summary>
        public static PortalConfigurationWSParser Parse(string xml)
        {
            try
            {
                // Holds the name of the last start element seen. It is not cleared on end tags, so
                // each text node is attributed to the nearest preceding start element.
                string local = null;
                using (var reader = new XmlTextReader(new StringReader(xml)))
                {
                    // DTD declarations in the response are skipped rather than processed.
                    reader.DtdProcessing = DtdProcessing.Ignore;
                    // the result we will return.
                    PortalConfigurationWSParser result = new PortalConfigurationWSParser();

                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                // look if its a node that can be ignored.
                                local = reader.LocalName;
                                switch (local)
                                {
                                    case "getInitialDataResponse":
                                        break;
                                    case "versionData":
                                        // ParseVersionData advances this same reader past the
                                        // whole versionData subtree, so its key and value elements
                                        // never reach the text switch below.
                                        result.versionData = ParseVersionData(reader);
                                        break;
                                }

                                break;
                            case XmlNodeType.EndElement:
                                break;
                            case XmlNodeType.Text:
                                // Only these three element names are read; text under any other
                                // element is dropped.
                                switch (local)
                                {
                                    case "lastCacheCleaned":
                                        result.lastCacheCleaned = reader.Value;
                                        break;
                                    case "welcomeMsg":
                                        result.welcomeMessage = reader.Value;
                                        break;
                                    case "lang":
                                        result.language = reader.Value;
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
                // The whole input string is written to the log so the data the server sent can be
                // inspected.
                Log.LogException(ex, "Failed to parse XML! Server provides the following SystemInfo 'XML' data:[[[\r\n" + xml + "\r\n]]]");
            }
            return null;
        }

        /// <summary>
        /// Must be called with the reader just past a versionData start tag. Reads EnvEntry
        /// elements, each with key and value children, and returns them as a dictionary when it
        /// reaches the versionData end tag. Returns null if the input ends first or is malformed.
        /// Example:
        /// &lt;EnvEntry&gt;&lt;key&gt;a&lt;/key&gt;&lt;value&gt;1&lt;/value&gt;&lt;/EnvEntry&gt;
        /// adds a -&gt; 1.
        /// </summary>
        public static Dictionary<string, string> ParseVersionData(XmlTextReader reader)
        {
            try
            {
                Dictionary<string, string> result = new Dictionary<string, string>();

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
                            switch (local)
                            {
                                case "entries":
                                case "key":
                                case "value":
                                    break;
                                // Each EnvEntry starts with a cleared key and value, so an entry
                                // missing its value does not inherit the previous entry's value.
                                case "EnvEntry":
                                    key = null;
                                    value = null;
                                    break;
                                // Unexpected element names are only logged, and parsing continues.
                                default:
                                    Log.Debug("NwbcRuntime: Portal -> ConfigurationWS -> VersionData: Unknown XMl Tag: [" + local + "]");
                                    break;
                            }

                            break;

                        // end check the ending tag
                        case XmlNodeType.EndElement:
                            switch (reader.LocalName)
                            {
                                // Entries without key text are dropped. An entry with a key but no
                                // value is stored with a null value, and a repeated key keeps the
                                // last value.
                                case "EnvEntry":
                                    // save the the key/value pair
                                    if (key != null)
                                        result[key] = value;
                                    break;
                                case "versionData":
                                    return result;
                            }
                            break;
                        // text node
                        case XmlNodeType.Text:

                            switch (local)
                            {
                                case "key":
                                    key = reader.Value;
                                    break;
                                case "value":
                                    value = reader.Value;
                                    break;
                            }
                            break;
                    }
                }
            }
            catch (XmlException ex)
            {
                Log.LogException(ex, "NwbcRuntime: Portal -> ConfigurationWS -> VersionData: Invalid XML");
            }
            return null;
        }
    }
}
