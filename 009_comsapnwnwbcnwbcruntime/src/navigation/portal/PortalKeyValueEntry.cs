/*
 * Renders key/value pairs as prefix:KeyValueEntry XML fragments, each holding a prefix:name and a
 * prefix:value child. PortalKeyValueEntry writes a single pair. PortalKeyValueEntryOut is a
 * dictionary that writes one fragment per entry with no enclosing element, so the caller must
 * supply any wrapper. In both classes the string-returning overload fills a new buffer through the
 * StringBuilder overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.portal
{
    public class PortalKeyValueEntry
    {
        public PortalKeyValueEntry()
        {
        }

        /// <summary>
        /// The setters are internal, so code outside the assembly can only set the pair through the
        /// constructor.
        /// </summary>
        public string Key
        {
            get; internal set;
        }
        public string Value
        {
            get; internal set;
        }


        public PortalKeyValueEntry(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string ToString(string prefix)
        {
            var res = new StringBuilder(1024);
            ToString(res, prefix);
            return res.ToString();
        }

        public void ToString(StringBuilder sb, string prefix) {

            // With prefix "p", key "a" and value "b", this produces
            // <p:KeyValueEntry><p:name>a</p:name><p:value>b</p:value></p:KeyValueEntry>.
            sb.Append('<').Append(prefix).Append(":KeyValueEntry><").Append(prefix).Append(":name>");
            sb.Append(Key);
            sb.Append("</").Append(prefix).Append(":name><").Append(prefix).Append(":value>");
            sb.Append(Value);
            sb.Append("</").Append(prefix).Append(":value></").Append(prefix).Append(":KeyValueEntry>");
        }


    }

    [Serializable, ClassInterface(ClassInterfaceType.None), ComVisible(false)]
    public class PortalKeyValueEntryOut : Dictionary<string, string>
    {
        public PortalKeyValueEntryOut()
        {
        }

        /// <summary>
        /// Seeds the dictionary with one pair. Dictionary.Add throws on a null key.
        /// </summary>
        public PortalKeyValueEntryOut(string key, string value)
        {
            Add(key, value);
        }

        public string ToString(string prefix)
        {
            var res = new StringBuilder(1024);
            ToString(res, prefix);
            return res.ToString();
        }

        public void ToString(StringBuilder sb, string prefix)
        {
            // Entries are written in dictionary enumeration order. An empty dictionary appends
            // nothing at all.
            foreach (var kvp in this.AsEnumerable())
            {
                sb.Append('<').Append(prefix).Append(":KeyValueEntry><").Append(prefix).Append(":name>");
                sb.Append(kvp.Key);
                sb.Append("</").Append(prefix).Append(":name><").Append(prefix).Append(":value>");
                sb.Append(kvp.Value);
                sb.Append("</").Append(prefix).Append(":value></").Append(prefix).Append(":KeyValueEntry>");
            }
        }
    }
}
