using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.trace;
using Mono.Data.Sqlite;

namespace com.sap.nw.nwbc.util.sqlite
{
    /// <summary>
    /// The local SQLite database of the client: one shared connection and the accessors of its tables.
    /// Table methods open the database on first use when <see cref="LoadDatabase"/> was not called.
    /// </summary>
    public class SqliteWrapper
    {
        /// <summary>
        /// File name of the database inside the configured database folder.
        /// </summary>
        public static readonly string _dbName = "NwbcDatabase.db";

        private static string _openedPath;
        private SqliteConnection _connection;

        private SqliteWrapper()
        {
            Tables = new List<SqliteTable> { Users, Connections, Settings, Visits, Tabs, ClosedTabs, Favorites, Sessions };
        }

        /// <summary>
        /// The single instance.
        /// </summary>
        public static SqliteWrapper Instance { get; } = new SqliteWrapper();

        /// <summary>
        /// The database file in use; while none is open, the file the next load would open.
        /// </summary>
        public static string DatabaseFilePath => Instance._connection != null ? _openedPath
            : Path.Combine(Environment.ExpandEnvironmentVariables(ConfigManager.Instance.ReadValue<string>(ConfigEntry.LOCAL_DATABASE_FOLDER)), _dbName);

        /// <summary>
        /// All tables of the database.
        /// </summary>
        public IReadOnlyList<SqliteTable> Tables { get; }

        /// <summary>Users of the backend systems.</summary>
        public UsersTable Users { get; } = new UsersTable();

        /// <summary>Backend connections.</summary>
        public ConnectionsTable Connections { get; } = new ConnectionsTable();

        /// <summary>Window and user-interface settings.</summary>
        public SettingsTable Settings { get; } = new SettingsTable();

        /// <summary>Navigation history.</summary>
        public VisitsTable Visits { get; } = new VisitsTable();

        /// <summary>Open tabs.</summary>
        public TabsTable Tabs { get; } = new TabsTable();

        /// <summary>Recently closed tabs.</summary>
        public ClosedTabsTable ClosedTabs { get; } = new ClosedTabsTable();

        /// <summary>Favourites and favourite folders.</summary>
        public FavoritesTable Favorites { get; } = new FavoritesTable();

        /// <summary>Sessions of the client processes.</summary>
        public SessionsTable Sessions { get; } = new SessionsTable();

        /// <summary>
        /// Marks the running sessions of an exited client process as exited, in the database file in the folder
        /// <paramref name="dbLocation"/> (environment variables expanded). Nothing is done when that file does not exist.
        /// </summary>
        public static void ProcessExited(int procId, string dbLocation)
        {
            string path = Path.Combine(Environment.ExpandEnvironmentVariables(dbLocation ?? ""), _dbName);
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }
                using (SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString()))
                using (SqliteCommand cmd = new SqliteCommand("UPDATE Sessions SET State = 'Exited', Timestamp = @p1 WHERE ProcessId = @p0 AND State = 'Running'", connection))
                {
                    connection.Open();
                    cmd.Parameters.AddWithValue("@p0", procId);
                    cmd.Parameters.AddWithValue("@p1", DateTime.Now);
                    Log.Verbose($"{cmd.ExecuteNonQuery()} session(s) of process {procId} marked as exited in {path}");
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Cannot update the sessions of process " + procId + " in " + path);
            }
        }

        /// <summary>
        /// The open connection; opens the database when it is not open yet.
        /// </summary>
        internal SqliteConnection Connection
        {
            get
            {
                if (_connection == null)
                {
                    Open();
                }
                return _connection;
            }
        }

        /// <summary>
        /// Opens the database file (created with its tables when missing).
        /// </summary>
        /// <param name="reload">Reopen the file even if the database is already open.</param>
        /// <returns>true when the database is open.</returns>
        public Task<bool> LoadDatabase(bool reload = false)
        {
            try
            {
                if (reload || _connection == null)
                {
                    CloseDatabase();
                    Open();
                }
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "Cannot open database " + _openedPath);
                CloseDatabase();
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Closes the database; does nothing when it is not open.
        /// </summary>
        public void CloseDatabase()
        {
            _connection?.Dispose();
            _connection = null;
        }

        /// <summary>
        /// Number of records in all tables.
        /// </summary>
        public Task<int> GetCountOfAllRecords()
        {
            return Task.FromResult(Tables.Sum(t => (int)Scalar($"SELECT COUNT(*) FROM {t.Name}")));
        }

        /// <summary>
        /// Number of records <see cref="CleanUpRecords"/> would delete for the retention.
        /// </summary>
        public Task<int> CalculatePossibleCleanUpRecords(int retentionDays)
        {
            DateTime cutoff = DateTime.Now.AddDays(-retentionDays);
            return Task.FromResult(Tables.Sum(t => (int)Scalar($"SELECT COUNT(*) FROM {t.Name} WHERE {ExpiredCondition(t)}", cutoff)));
        }

        /// <summary>
        /// Deletes the records older than the retention, then the users and connections older than the retention
        /// that no remaining record references.
        /// </summary>
        /// <param name="retentionDays">Age in days from which on a record is expired.</param>
        /// <param name="log">Receives one line per table.</param>
        /// <returns>Number of deleted records.</returns>
        public Task<int> CleanUpRecords(int retentionDays, StringBuilder log)
        {
            DateTime cutoff = DateTime.Now.AddDays(-retentionDays);
            int total = 0;
            // Tables lists Users and Connections first; they go last, after the records referencing them.
            foreach (SqliteTable table in Tables.Skip(2).Concat(Tables.Take(2)))
            {
                int deleted = Execute($"DELETE FROM {table.Name} WHERE {ExpiredCondition(table)}", cutoff);
                log.AppendLine($"{table.Name}: {deleted} expired records deleted.");
                total += deleted;
            }
            return Task.FromResult(total);
        }

        /// <summary>
        /// Deletes all records of all tables.
        /// </summary>
        public Task<bool> ClearAllTables()
        {
            foreach (SqliteTable table in Tables)
            {
                Execute($"DELETE FROM {table.Name}");
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// Runs a statement; parameters are named @p0, @p1, ... in the order of <paramref name="args"/>.
        /// </summary>
        /// <returns>Number of changed rows.</returns>
        internal int Execute(string sql, params object[] args)
        {
            using (SqliteCommand cmd = Command(sql, args))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs a query returning one number.
        /// </summary>
        internal long Scalar(string sql, params object[] args)
        {
            using (SqliteCommand cmd = Command(sql, args))
            {
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        /// <summary>
        /// Runs a query; each row becomes a <typeparamref name="T"/> whose properties named like the columns are set.
        /// </summary>
        internal List<T> Query<T>(string sql, params object[] args) where T : new()
        {
            List<T> records = new List<T>();
            using (SqliteCommand cmd = Command(sql, args))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    T record = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        PropertyInfo property = typeof(T).GetProperty(reader.GetName(i));
                        if (property != null && !reader.IsDBNull(i))
                        {
                            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                            property.SetValue(record, Convert.ChangeType(reader.GetValue(i), type, CultureInfo.InvariantCulture));
                        }
                    }
                    records.Add(record);
                }
            }
            return records;
        }

        private SqliteCommand Command(string sql, object[] args)
        {
            SqliteCommand cmd = new SqliteCommand(sql, Connection);
            for (int i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
            }
            if (NwbcConfiguration.Instance?.GetSingleProperty(CfgEnums.SQLITE_TRACE_ENABLED).Value is true)
                Log.Verbose("SQL ", sql, args.Length > 0 ? " with " + string.Join(", ", args) : "");
            return cmd;
        }

        private void Open()
        {
            _openedPath = DatabaseFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(_openedPath));
            SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _openedPath }.ToString());
            connection.Open();
            _connection = connection;
            foreach (SqliteTable table in Tables)
            {
                Execute($"CREATE TABLE IF NOT EXISTS {table.Name} (Id INTEGER PRIMARY KEY AUTOINCREMENT, {table.Columns}, "
                    + "Timestamp DATETIME NOT NULL DEFAULT (datetime('now', 'localtime')))");
            }
        }

        /// <summary>
        /// Condition (parameter @p0 = cutoff) for the expired records of a table; users and connections
        /// count only when no record that is not expired references them.
        /// </summary>
        private string ExpiredCondition(SqliteTable table)
        {
            string condition = "Timestamp < @p0";
            string column = table == Users ? "UserId" : table == Connections ? "ConnectionId" : null;
            if (column == null)
            {
                return condition;
            }
            IEnumerable<string> references = Tables.OfType<LinkedTable>()
                .Select(t => $"SELECT {column} FROM {t.Name} WHERE Timestamp >= @p0 AND {column} IS NOT NULL");
            return condition + " AND Id NOT IN (" + string.Join(" UNION ", references) + ")";
        }
    }
}
