namespace com.sap.nw.nwbc.util.cache
{
    /// <summary>
    /// The cache of one category.
    /// </summary>
    public class CacheManager
    {
        internal CacheManager(string pathToStorage)
        {
            PathToStorage = pathToStorage;
        }

        /// <summary>
        /// The folder that holds this category's cache files.
        /// </summary>
        public string PathToStorage { get; }
    }
}
