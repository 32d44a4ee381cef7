using System;

namespace com.sap.nw.nwbc.util.sqlite.DataRecords
{
    /// <summary>
    /// Columns every record has.
    /// </summary>
    public abstract class DataRecord : IDataRecord
    {
        /// <summary>Unique id within its table.</summary>
        public long Id { get; set; }

        /// <summary>Time of the last change.</summary>
        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// A backend user.
    /// </summary>
    public class UsersRecord : DataRecord
    {
        /// <summary>The user name.</summary>
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// A backend connection.
    /// </summary>
    public class ConnectionsRecord : DataRecord
    {
        /// <summary>Id of the landscape service that defines the connection.</summary>
        public string ServiceId { get; set; } = "";

        /// <summary>The connection name.</summary>
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// A setting.
    /// </summary>
    public class SettingsRecord : DataRecord
    {
        /// <summary>The scope (e.g. a window) the setting belongs to.</summary>
        public string ScopeName { get; set; } = "";

        /// <summary>The key within the scope.</summary>
        public string Key { get; set; } = "";

        /// <summary>The value.</summary>
        public string Value { get; set; } = "";
    }

    /// <summary>
    /// A record of a user and a connection, with their names.
    /// </summary>
    public abstract class LinkedRecord : DataRecord
    {
        /// <summary>Id of the user record.</summary>
        public long? UserId { get; set; }

        /// <summary>Id of the connection record.</summary>
        public long? ConnectionId { get; set; }

        /// <summary>Name of the user ("" when none).</summary>
        public string User { get; set; } = "";

        /// <summary>Name of the connection ("" when none).</summary>
        public string Connection { get; set; } = "";

        /// <summary>The backend client.</summary>
        public string CLT { get; set; } = "";
    }

    /// <summary>
    /// A history entry.
    /// </summary>
    public class VisitsRecord : LinkedRecord
    {
        /// <summary>Kind of the visited page.</summary>
        public string Type { get; set; } = "";

        /// <summary>The visited URL.</summary>
        public string Url { get; set; } = "";

        /// <summary>The page title.</summary>
        public string Title { get; set; } = "";

        /// <summary>Not shown in the history list.</summary>
        public bool Hidden { get; set; }

        /// <summary>Visit of a web page outside the backend.</summary>
        public bool WEB { get; set; }
    }

    /// <summary>
    /// An open tab.
    /// </summary>
    public class TabsRecord : LinkedRecord
    {
        /// <summary>The tab's URL.</summary>
        public string Url { get; set; } = "";

        /// <summary>The page title.</summary>
        public string Title { get; set; } = "";

        /// <summary>The title the user gave the tab.</summary>
        public string CstTitle { get; set; } = "";

        /// <summary>Kind of the tab's content.</summary>
        public string Type { get; set; } = "";

        /// <summary>Pinned by the user.</summary>
        public bool Pinned { get; set; }

        /// <summary>The selected tab.</summary>
        public bool Selected { get; set; }

        /// <summary>Position in the tab strip.</summary>
        public int Index { get; set; }
    }

    /// <summary>
    /// A recently closed tab.
    /// </summary>
    public class ClosedTabsRecord : LinkedRecord
    {
        /// <summary>The session the tab belonged to.</summary>
        public string Session { get; set; } = "";

        /// <summary>The tab's URL.</summary>
        public string Url { get; set; } = "";

        /// <summary>Kind of the tab's content.</summary>
        public string Type { get; set; } = "";

        /// <summary>Order of closing.</summary>
        public int SortIdx { get; set; }

        /// <summary>Closed by the user (not by closing its window).</summary>
        public bool UsrClose { get; set; }

        /// <summary>Index of the window the tab was in.</summary>
        public int WndIdx { get; set; }
    }

    /// <summary>
    /// A favourite or favourite folder.
    /// </summary>
    public class FavoritesRecord : LinkedRecord
    {
        /// <summary>Id of the favourite in its tree.</summary>
        public string FavoriteId { get; set; } = "";

        /// <summary>Display name.</summary>
        public string Name { get; set; } = "";

        /// <summary>Kind: e.g. FOLDER, WEB (web favourite, no user) or a backend kind.</summary>
        public string Type { get; set; } = "";

        /// <summary>The favourites root the entry belongs to.</summary>
        public string Root { get; set; } = "";

        /// <summary>FavoriteId of the parent folder ("" = top level).</summary>
        public string ParentId { get; set; } = "";

        /// <summary>Position within the parent folder.</summary>
        public int Index { get; set; }

        /// <summary>Target URL.</summary>
        public string Url { get; set; } = "";
    }
}
