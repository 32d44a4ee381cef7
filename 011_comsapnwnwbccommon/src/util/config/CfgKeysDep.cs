namespace com.sap.nw.nwbc.util.config
{
    /// <summary>
    /// Configuration keys under the names the process agent reads them.
    /// </summary>
    public static class CfgKeysDep
    {
        /// <summary>
        /// The folder of the local SQLite database file.
        /// </summary>
        public static readonly ConfigEntry SQLITE_FILE_LOCATION = ConfigEntry.LOCAL_DATABASE_FOLDER;
    }
}
