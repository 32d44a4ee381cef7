/*
 * Empties the test database and fills it with fixed rows, then lets tests count rows in any table.
 * Seed loads the database through SqliteWrapper, clears every table and closes the wrapper, then
 * writes the rows over its own connection to the same file. Insert binds its arguments in order as
 * @a, @b, @c and returns the new row id, which lets later rows refer to the user and the
 * connection. Count reads the same file on a fresh connection, so it sees what Seed wrote.
 */
using System;
using com.sap.nw.nwbc.util.sqlite;
using Mono.Data.Sqlite;

namespace NwbcConsole.Tests
{
    /// <summary>
    /// Fills the local database of this test run with records: users alice and bob, one connection each,
    /// and per user a recent and a 100 days old visit, tab, closed tab and favourite.
    /// </summary>
    public static class TestData
    {
        /// <summary>
        /// Every call clears the tables first, so it always leaves the same set of rows, with
        /// timestamps taken at that call.
        /// </summary>
        public static void Seed()
        {
            // the user folders of this run are set up first
            _ = ConsoleRun.Handler;
            // Loading and clearing run through the wrapper so that every table starts empty. The
            // wrapper is closed before a second connection to the same file writes to it.
            SqliteWrapper.Instance.LoadDatabase(true).Wait();
            SqliteWrapper.Instance.ClearAllTables().Wait();
            SqliteWrapper.Instance.CloseDatabase();
            using (var db = new SqliteConnection("Data Source=" + SqliteWrapper.DatabaseFilePath))
            {
                db.Open();
                // Two users times two ages gives two Users rows, two Connections rows and four
                // rows in each of Visits, Tabs, ClosedTabs and Favorites. One Settings row follows
                // the loop.
                foreach (string user in new[] { "alice", "bob" })
                {
                    long userId = Insert(db, "INSERT INTO Users (Name) VALUES (@a)", user);
                    long connId = Insert(db, "INSERT INTO Connections (ServiceId, Name) VALUES (@a, @b)", "SVC_" + user, "SYS_" + user);
                    foreach (int age in new[] { 0, 100 })
                    {
                        // Age 0 stamps the current time and age 100 stamps 100 days back, so tests
                        // can tell recent rows from old ones by Timestamp.
                        DateTime stamp = DateTime.Now.AddDays(-age);
                        // The URL holds the user and the age, so no two rows of a table share one.
                        // For example, bob's old rows get a URL ending in bob's host and the path
                        // 100.
                        string url = $"https://{user}.example/{age}";
                        Insert(db, "INSERT INTO Visits (UserId, ConnectionId, CLT, Type, Url, Title, Hidden, WEB, Timestamp) VALUES (@a, @b, '100', 'TR', @c, 'Visit', 0, 0, @d)", userId, connId, url, stamp);
                        Insert(db, "INSERT INTO Tabs (UserId, ConnectionId, CLT, Url, Title, CstTitle, Type, Pinned, Selected, \"Index\", Timestamp) VALUES (@a, @b, '100', @c, 'Tab', '', 'TR', 1, 0, 0, @d)", userId, connId, url, stamp);
                        Insert(db, "INSERT INTO ClosedTabs (UserId, ConnectionId, CLT, Session, Url, Type, SortIdx, UsrClose, WndIdx, Timestamp) VALUES (@a, @b, '100', 'S1', @c, 'TR', 0, 1, 0, @d)", userId, connId, url, stamp);
                        // The URL is bound once as @c and is used as both FavoriteId and Url.
                        Insert(db, "INSERT INTO Favorites (UserId, ConnectionId, CLT, FavoriteId, Name, Type, Root, ParentId, \"Index\", Url, Timestamp) VALUES (@a, @b, '100', @c, 'Fav', 'TR', 'ROOT', '', 0, @c, @d)", userId, connId, url, stamp);
                    }
                }
                // No values are passed, so no parameters are bound, and the returned row id is not
                // used.
                Insert(db, "INSERT INTO Settings (ScopeName, Key, Value) VALUES ('Window', 'Width', '800')");
            }
        }

        /// <summary>Number of records of a table of this run's database.</summary>
        public static long Count(string table, string condition = "1 = 1")
        {
            using (var db = new SqliteConnection("Data Source=" + SqliteWrapper.DatabaseFilePath))
            {
                db.Open();
                // The table name and the condition go into the SQL text exactly as given. The
                // default condition 1 = 1 counts every row.
                using (var cmd = new SqliteCommand($"SELECT COUNT(*) FROM {table} WHERE {condition}", db))
                {
                    return Convert.ToInt64(cmd.ExecuteScalar());
                }
            }
        }

        private static long Insert(SqliteConnection db, string sql, params object[] values)
        {
            // Appending SELECT last_insert_rowid() makes ExecuteScalar return the id of the row
            // just inserted on this connection, so Seed can use that id in the rows that follow.
            using (var cmd = new SqliteCommand(sql + "; SELECT last_insert_rowid();", db))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // Parameter names follow position: index 0 binds @a, 1 binds @b and 2 binds
                    // @c. The values must therefore be passed in the order of those letters in the
                    // SQL.
                    cmd.Parameters.AddWithValue("@" + (char)('a' + i), values[i]);
                }
                return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }
    }
}
