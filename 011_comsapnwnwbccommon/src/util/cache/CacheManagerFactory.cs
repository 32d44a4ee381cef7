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
        private static string _cacheLocation;

        /// <summary>
        /// The root folder of all caches: LocalApplicationData/SAP/NWBC/Cache unless another is set (e.g. a
        /// browser host process takes the client's).
        /// </summary>
        public static string CacheLocation
        {
            get { return _cacheLocation ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SAP", "NWBC", "Cache"); }
            set { _cacheLocation = value; }
        }

        /// <summary>
        /// The folder of the Edge cache, created when missing; made on a worker thread, so a caller on the UI thread
        /// may wait for it.
        /// </summary>
        public static System.Threading.Tasks.Task<string> AwaitInitEdgeCache()
        {
            return System.Threading.Tasks.Task.Run(() => GetCacheManager(CacheManagerType.EDGE, true).PathToStorage);
        }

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
            lock (_managers)
            {
                // one manager per folder, so that all users of a category share its index
                if (!_managers.TryGetValue(path, out CacheManager manager))
                    _managers[path] = manager = new CacheManager(path);
                return manager;
            }
        }

        private static readonly System.Collections.Generic.Dictionary<string, CacheManager> _managers = new System.Collections.Generic.Dictionary<string, CacheManager>();
    
        /// <summary>
        /// Deletes the client program's local cache: the folders of every category but the Edge cache.
        /// </summary>
        public static void CleanUpLocalCache()
        {
            foreach (CacheManagerType type in Enum.GetValues(typeof(CacheManagerType)))
            {
                if (type != CacheManagerType.EDGE)
                    DeleteFolder(GetCacheManager(type).PathToStorage);
            }
        }

        /// <summary>
        /// Deletes the persisted cache of the WebView2 (Edge) browser control.
        /// </summary>
        public static void CleanUpEdgeCache()
        {
            DeleteFolder(GetCacheManager(CacheManagerType.EDGE).PathToStorage);
        }

        private static void DeleteFolder(string path)
        {
            try
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                lock (_managers)
                    _managers.Remove(path);
            }
            catch (Exception ex)
            {
                trace.Log.LogException(ex, "Cannot delete cache folder " + path);
            }
        }
    }
}
