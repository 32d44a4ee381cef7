namespace com.sap.nw.nwbc.util.cache
{
    /// <summary>
    /// An entry of a cache index.
    /// </summary>
    public class NWBCCacheEntry
    {
        /// <summary>The key of the entry.</summary>
        public string id;

        /// <summary>The server's time stamp of the content.</summary>
        public string serverTimeStamp;

        /// <summary>Whether the content may be removed when the cache is cleaned.</summary>
        public NWBCCacheType type;

        /// <summary>Expiry as yyyyMMddHHmmss (local time).</summary>
        public string expirationDate;

        /// <summary>The content file in the cache folder.</summary>
        public string fileName;

        /// <summary>The content was stored as a stream.</summary>
        public bool isStream;

        public override string ToString()
        {
            return $"id={id} serverTimeStamp={serverTimeStamp} type={type} expirationDate={expirationDate} fileName={fileName}";
        }
    }

    /// <summary>
    /// Lifetime kinds of cache entries.
    /// </summary>
    public enum NWBCCacheType
    {
        TYPE_VOLATILE,
        TYPE_PERMANENT,
    }
}
