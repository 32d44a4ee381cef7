using System;
using System.Collections.Generic;
using System.Linq;

namespace com.sap.nw.nwbc.browser
{
    /// <summary>
    /// What a navigation sends: URL, form body, request headers and target frame.
    /// </summary>
    public interface INavigateData
    {
        string Url { get; set; }

        byte[] PostData { get; set; }

        /// <summary>Name of the frame to navigate in; null for the window itself.</summary>
        string TargetFrameName { get; set; }

        /// <summary>The additional request headers by name.</summary>
        Dictionary<string, string> Headers { get; }

        /// <summary>The headers as "Name: value" lines, each ended by CR LF.</summary>
        string HeaderString { get; }

        /// <summary>Adds the headers of a block of "Name: value" lines.</summary>
        void AddHeaders(string headerString);

        /// <summary>The additional request headers, one item each.</summary>
        IEnumerable<(string Name, string Value)> AdditionalHeaders { get; }
    }

    public class NavigateData : INavigateData
    {
        public string Url { get; set; }

        public byte[] PostData { get; set; }

        public string TargetFrameName { get; set; }

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public IEnumerable<(string Name, string Value)> AdditionalHeaders
        {
            get { return Headers.Select(h => (h.Key, h.Value)); }
        }

        public string HeaderString
        {
            get { return string.Concat(Headers.Select(h => h.Key + ": " + h.Value + "\r\n")); }
        }

        /// <summary>
        /// Lines without a colon are skipped; a header given again replaces the earlier value.
        /// </summary>
        public void AddHeaders(string headerString)
        {
            if (headerString == null)
                return;
            foreach (string line in headerString.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                    Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
        }
    }
}
