using System;
using System.IO;
using System.Linq;

namespace com.sap.nw.nwbc.util.cache
{
    /// <summary>
    /// Gives the cache managers of the cache categories.
    /// </summary>
    public static class CacheManagerFactory
    {
        /// <summary>
        /// The root folder of all caches (LocalApplicationData/SAP/NWBC/Cache).
        /// </summary>
        public static string CacheLocation => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SAP", "NWBC", "Cache");

        /// <summary>
        /// The cache manager of a category, whose folder is the category's name in Pascal case (e.g. EDGE -> Edge,
        /// THEMING_RESULT -> ThemingResult).
        /// With <paramref name="createStorage"/> the folder is created when missing.
        /// This manager keeps no size limit, so <paramref name="maxSizeInMB"/> is not used.
        /// </summary>
        public static CacheManager GetCacheManager(CacheManagerType type, bool createStorage = false, int maxSizeInMB = 0)
        {
            string folder = string.Concat(type.ToString().Split('_').Select(part => part.Substring(0, 1) + part.Substring(1).ToLowerInvariant()));
            string path = Path.Combine(CacheLocation, folder);
            if (createStorage)
                Directory.CreateDirectory(path);
            return new CacheManager(path);
        }
    }
}
