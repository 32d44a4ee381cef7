/*
 * Serializes a list of strings as an XML fragment. The outer element gets the caller's node name
 * and declares the jns prefix. Inside it, each item becomes a jns:String element, in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace com.sap.nw.nwbc.nwbcruntime.navigation.portal
{
    [ComVisible(false), ClassInterface(ClassInterfaceType.None)]
    public class PortalCollection : List<string>
    {
        /// <summary>
        /// Builds into a new buffer and returns the result. An empty list still produces the
        /// opening and closing tags.
        /// </summary>
        public string ToString(string nodeName)
        {
            var res = new StringBuilder(1024);
            ToString(res, nodeName);
            return res.ToString();
        }

        public void ToString(StringBuilder sb, string nodeName)
        {
            sb.Append('<').Append(nodeName).Append(" xmlns:jns='urn:java/lang'>");
            foreach (var val in this.AsEnumerable())
            {
                sb.Append("<jns:String>").Append(val).Append("</jns:String>");
            }
            sb.Append("</").Append(nodeName).Append('>');
        }
    }
}
