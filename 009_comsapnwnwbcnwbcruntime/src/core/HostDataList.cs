using System.Collections.Generic;
using System.Linq;
using com.sap.nw.nwbc.sapgui_com.api;

namespace com.sap.nw.nwbc.nwbcruntime.core
{
    /// <summary>
    /// What a connection learnt about the logon tickets of the servers of GUI URLs, one entry per server (protocol,
    /// host, port) and client, kept while the connection lives.
    /// </summary>
    internal class HostDataList
    {
        private readonly List<HostData> _entries = new List<HostData>();

        /// <summary>
        /// The entry for the server and client of <paramref name="url"/>; null when there is none.
        /// </summary>
        public HostData Find(SapguiUrl url)
        {
            string key = HostData.KeyOf(url);
            lock (_entries)
                return _entries.FirstOrDefault(e => e.Key == key);
        }

        /// <summary>
        /// Adds an entry for the server and client of <paramref name="url"/>, replacing an existing one.
        /// </summary>
        public HostData AddNew(SapguiUrl url)
        {
            var entry = new HostData(url);
            lock (_entries)
            {
                _entries.RemoveAll(e => e.Key == entry.Key);
                _entries.Add(entry);
            }
            return entry;
        }
    }

    /// <summary>
    /// What a connection learnt about the logon tickets of the server of a GUI URL.
    /// </summary>
    internal class HostData
    {
        public HostData(SapguiUrl url)
        {
            Key = KeyOf(url);
        }

        /// <summary>Protocol, host, port and client of the GUI URL.</summary>
        public string Key { get; }

        /// <summary>True when the cookie store held a logon ticket cookie for the server.</summary>
        public bool MatchingLogonTicketInCookieStore { get; set; }

        /// <summary>True when the server issued a reentrance ticket.</summary>
        public bool SupportsReentranceTicket { get; set; }

        public override string ToString()
        {
            return "HostData " + Key + ": logon ticket cookie=" + MatchingLogonTicketInCookieStore + ", reentrance ticket=" + SupportsReentranceTicket;
        }

        internal static string KeyOf(SapguiUrl url)
        {
            return (url.Protocol + "://" + url.Host + ":" + url.Port + "/" + url.Client).ToLowerInvariant();
        }
    }
}
