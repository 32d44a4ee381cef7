using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.util.sqlite.DataRecords;

namespace com.sap.nw.nwbc.util.sqlite
{
    /// <summary>
    /// A table of the local database. Every table also has the columns Id and Timestamp.
    /// </summary>
    public abstract class SqliteTable
    {
        internal SqliteTable(string name, string columns)
        {
            Name = name;
            Columns = columns;
        }

        /// <summary>
        /// The table name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Column definitions besides Id and Timestamp, as in CREATE TABLE.
        /// </summary>
        internal string Columns { get; }

        internal static SqliteWrapper Db => SqliteWrapper.Instance;
    }

    /// <summary>
    /// A table whose records belong to a user (column UserId) and a connection (column ConnectionId).
    /// </summary>
    public abstract class LinkedTable : SqliteTable
    {
        internal LinkedTable(string name, string columns)
            : base(name, "UserId INTEGER, ConnectionId INTEGER, CLT TEXT, " + columns)
        {
        }

        /// <summary>
        /// The records with the names of their user and connection, filtered by user (-1 = all users)
        /// and by connections (empty = all connections).
        /// </summary>
        internal List<T> Select<T>(long userId, List<long> connectionIds, string condition = "1 = 1") where T : new()
        {
            List<object> args = new List<object> { userId };
            args.AddRange(connectionIds.Cast<object>());
            string sql = $"SELECT t.*, IFNULL(u.Name, '') AS User, IFNULL(c.Name, '') AS Connection FROM {Name} t "
                + "LEFT JOIN Users u ON u.Id = t.UserId LEFT JOIN Connections c ON c.Id = t.ConnectionId "
                + $"WHERE (@p0 = -1 OR t.UserId = @p0) AND {condition}";
            if (connectionIds.Count > 0)
            {
                sql += " AND t.ConnectionId IN (" + string.Join(", ", connectionIds.Select((id, i) => "@p" + (i + 1))) + ")";
            }
            return Db.Query<T>(sql, args.ToArray());
        }
    }

    /// <summary>
    /// The users of the backend systems.
    /// </summary>
    public class UsersTable : SqliteTable
    {
        internal UsersTable() : base("Users", "Name TEXT NOT NULL")
        {
        }

        /// <summary>
        /// The user with exactly this name, or null.
        /// </summary>
        public Task<UsersRecord> GetRecordForUserName(string name)
        {
            return Task.FromResult(Db.Query<UsersRecord>("SELECT * FROM Users WHERE Name = @p0", name).FirstOrDefault());
        }

        /// <summary>
        /// Writes the record's name.
        /// </summary>
        /// <param name="record">The changed record.</param>
        /// <param name="updateTimestamp">Also set the record's timestamp to now.</param>
        /// <returns>true when the record was found and written.</returns>
        public Task<bool> Update(UsersRecord record, bool updateTimestamp)
        {
            if (updateTimestamp)
            {
                record.Timestamp = System.DateTime.Now;
            }
            return Task.FromResult(Db.Execute("UPDATE Users SET Name = @p0, Timestamp = @p1 WHERE Id = @p2", record.Name, record.Timestamp, record.Id) == 1);
        }
    }

    /// <summary>
    /// The backend connections.
    /// </summary>
    public class ConnectionsTable : SqliteTable
    {
        internal ConnectionsTable() : base("Connections", "ServiceId TEXT, Name TEXT")
        {
        }

        /// <summary>
        /// The connections of a landscape service.
        /// </summary>
        public Task<List<ConnectionsRecord>> GetListOfRecordsForServiceId(string serviceId)
        {
            return Task.FromResult(Db.Query<ConnectionsRecord>("SELECT * FROM Connections WHERE ServiceId = @p0", serviceId));
        }

        /// <summary>
        /// The connections with this name.
        /// </summary>
        public Task<List<ConnectionsRecord>> GetListOfRecordsForName(string name)
        {
            return Task.FromResult(Db.Query<ConnectionsRecord>("SELECT * FROM Connections WHERE Name = @p0", name));
        }
    }

    /// <summary>
    /// Window and user-interface settings by scope and key.
    /// </summary>
    public class SettingsTable : SqliteTable
    {
        internal SettingsTable() : base("Settings", "ScopeName TEXT, Key TEXT, Value TEXT")
        {
        }

        /// <summary>
        /// All settings.
        /// </summary>
        public Task<List<IDataRecord>> GetAllRecords()
        {
            return Task.FromResult(Db.Query<SettingsRecord>("SELECT * FROM Settings").Cast<IDataRecord>().ToList());
        }

        /// <summary>
        /// All settings, for display.
        /// </summary>
        public Task<List<SettingsRecord>> GenerateConsoleOut()
        {
            return Task.FromResult(Db.Query<SettingsRecord>("SELECT * FROM Settings ORDER BY ScopeName, Key"));
        }
    }

    /// <summary>
    /// The navigation history.
    /// </summary>
    public class VisitsTable : LinkedTable
    {
        internal VisitsTable() : base("Visits", "Type TEXT, Url TEXT, Title TEXT, Hidden BOOLEAN, WEB BOOLEAN")
        {
        }

        /// <summary>
        /// All history records.
        /// </summary>
        public Task<List<IDataRecord>> GetAllRecords()
        {
            return Task.FromResult(Select<VisitsRecord>(-1, new List<long>()).Cast<IDataRecord>().ToList());
        }

        /// <summary>
        /// The history records of a user (-1 = all) and connections (empty = all), for display.
        /// </summary>
        public Task<List<VisitsRecord>> GenerateConsoleOut(long userId, List<long> connectionIds)
        {
            return Task.FromResult(Select<VisitsRecord>(userId, connectionIds));
        }
    }

    /// <summary>
    /// The open tabs.
    /// </summary>
    public class TabsTable : LinkedTable
    {
        internal TabsTable() : base("Tabs", "Url TEXT, Title TEXT, CstTitle TEXT, Type TEXT, Pinned BOOLEAN, Selected BOOLEAN, \"Index\" INTEGER")
        {
        }

        /// <summary>
        /// The pinned tabs.
        /// </summary>
        public Task<List<TabsRecord>> GetAllPinnedTabs()
        {
            return Task.FromResult(Select<TabsRecord>(-1, new List<long>(), "t.Pinned = 1"));
        }

        /// <summary>
        /// The tabs of a user (-1 = all) and connections (empty = all), for display.
        /// </summary>
        public Task<List<TabsRecord>> GenerateConsoleOut(long userId, List<long> connectionIds)
        {
            return Task.FromResult(Select<TabsRecord>(userId, connectionIds));
        }
    }

    /// <summary>
    /// The recently closed tabs.
    /// </summary>
    public class ClosedTabsTable : LinkedTable
    {
        internal ClosedTabsTable() : base("ClosedTabs", "Session TEXT, Url TEXT, Type TEXT, SortIdx INTEGER, UsrClose BOOLEAN, WndIdx INTEGER")
        {
        }

        /// <summary>
        /// The closed tabs of a user (-1 = all) and connections (empty = all), for display.
        /// </summary>
        public Task<List<ClosedTabsRecord>> GenerateConsoleOut(long userId, List<long> connectionIds)
        {
            return Task.FromResult(Select<ClosedTabsRecord>(userId, connectionIds));
        }
    }

    /// <summary>
    /// Favourites and favourite folders, a tree by FavoriteId and ParentId ("" = top level).
    /// Type WEB marks web favourites, which belong to no user.
    /// </summary>
    public class FavoritesTable : LinkedTable
    {
        internal FavoritesTable() : base("Favorites", "FavoriteId TEXT, Name TEXT, Type TEXT, Root TEXT, ParentId TEXT, \"Index\" INTEGER, Url TEXT")
        {
        }

        /// <summary>
        /// All favourites.
        /// </summary>
        public Task<List<IDataRecord>> GetAllRecords()
        {
            return Task.FromResult(Select<FavoritesRecord>(-1, new List<long>()).Cast<IDataRecord>().ToList());
        }

        /// <summary>
        /// The favourites of a user (-1 = all) and connections (empty = all), for display.
        /// </summary>
        public Task<List<FavoritesRecord>> GenerateConsoleOut(long userId, List<long> connectionIds)
        {
            return Task.FromResult(Select<FavoritesRecord>(userId, connectionIds));
        }
    }

    /// <summary>
    /// The sessions of the client processes: ProcessId and State ("Running", "Exited").
    /// </summary>
    public class SessionsTable : SqliteTable
    {
        internal SessionsTable() : base("Sessions", "ProcessId INTEGER, State TEXT")
        {
        }
    }
}
