using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.sqlite;
using Mono.Data.Sqlite;

namespace com.sap.nw.nwbc.runtime.implementation.favorites
{
    /// <summary>
    /// Moves favourites between local databases: a zip archive with one entry, an XML data set (with schema)
    /// of the tables Favorites, Users and Connections.
    /// </summary>
    public static class FavoritesTransferUtil
    {
        private const string EntryName = "favorites.xml";

        /// <summary>
        /// Writes all favourites of the database, with the users and connections they reference, into a new archive.
        /// </summary>
        /// <returns>true when the archive was written.</returns>
        public static Task<bool> ExportFavorites(string archivePath)
        {
            DataSet data = new DataSet("FavoritesExport");
            Fill(data, "Users", "SELECT * FROM Users WHERE Id IN (SELECT UserId FROM Favorites)");
            Fill(data, "Connections", "SELECT * FROM Connections WHERE Id IN (SELECT ConnectionId FROM Favorites)");
            Fill(data, "Favorites", "SELECT * FROM Favorites");
            using (ZipArchive zip = new ZipArchive(File.Create(archivePath), ZipArchiveMode.Create))
            using (Stream entry = zip.CreateEntry(EntryName).Open())
            {
                data.WriteXml(entry, XmlWriteMode.WriteSchema);
            }
            return Task.FromResult(true);
        }

        /// <summary>
        /// Adds the favourites of one user of an archive to the database, for the user of the same name
        /// (created when missing). Imported entries get new favourite ids.
        /// </summary>
        /// <param name="archivePath">An archive written by <see cref="ExportFavorites"/>.</param>
        /// <param name="userKey">SHA-512 (lower-case hex) of the lower-cased user name.</param>
        /// <param name="includeWebFavorites">Also add all web favourites (Type WEB) of the archive, which belong to no user.</param>
        /// <param name="targetFolder">Name of a new top-level folder receiving the user's top-level entries; "" = top level.</param>
        public static Task<ImportFavoritesResult> ImportFavorites(string archivePath, string userKey, bool includeWebFavorites, string targetFolder)
        {
            DataSet data = new DataSet();
            using (ZipArchive zip = new ZipArchive(File.OpenRead(archivePath), ZipArchiveMode.Read))
            using (Stream entry = zip.GetEntry(EntryName).Open())
            {
                data.ReadXml(entry);
            }
            DataRow user = data.Tables["Users"].Rows.Cast<DataRow>().FirstOrDefault(r => r["Name"].ToString().ToLower().Sha512() == userKey);
            if (user == null)
            {
                return Task.FromResult(ImportFavoritesResult.userNotFound);
            }
            long userId = FindOrInsert("Users", new[] { "Name" }, user["Name"]);
            List<DataRow> favorites = data.Tables["Favorites"].Rows.Cast<DataRow>()
                .Where(r => IsWeb(r) ? includeWebFavorites : user["Id"].Equals(r["UserId"])).ToList();
            Dictionary<string, string> newIds = new Dictionary<string, string>();
            favorites.ForEach(r => newIds[r["FavoriteId"].ToString()] = Guid.NewGuid().ToString());

            string folderId = "";
            if (targetFolder.IsSet())
            {
                folderId = Guid.NewGuid().ToString();
                Insert(userId, null, "", folderId, targetFolder, "FOLDER", "", "", 0, "");
            }
            foreach (DataRow r in favorites)
            {
                DataRow connection = data.Tables["Connections"].Rows.Cast<DataRow>().FirstOrDefault(c => c["Id"].Equals(r["ConnectionId"]));
                object connectionId = connection == null ? null : (object)FindOrInsert("Connections", new[] { "ServiceId", "Name" }, connection["ServiceId"], connection["Name"]);
                string parentId = newIds.TryGetValue(r["ParentId"].ToString(), out string newParent) ? newParent : IsWeb(r) ? "" : folderId;
                Insert(IsWeb(r) ? null : (object)userId, connectionId, r["CLT"], newIds[r["FavoriteId"].ToString()], r["Name"], r["Type"], r["Root"], parentId, r["Index"], r["Url"]);
            }
            return Task.FromResult(ImportFavoritesResult.success);
        }

        private static bool IsWeb(DataRow favorite)
        {
            return favorite["Type"].ToString() == "WEB";
        }

        private static void Fill(DataSet data, string table, string sql)
        {
            using (SqliteDataAdapter adapter = new SqliteDataAdapter(sql, SqliteWrapper.Instance.Connection))
            {
                adapter.Fill(data, table);
            }
        }

        private static void Insert(params object[] values)
        {
            SqliteWrapper.Instance.Execute("INSERT INTO Favorites (UserId, ConnectionId, CLT, FavoriteId, Name, Type, Root, ParentId, \"Index\", Url) "
                + "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)", values);
        }

        /// <summary>
        /// Id of the record with these column values, inserted when there is none.
        /// </summary>
        private static long FindOrInsert(string table, string[] columns, params object[] values)
        {
            SqliteWrapper db = SqliteWrapper.Instance;
            string where = string.Join(" AND ", columns.Select((c, i) => $"{c} IS @p{i}"));
            long id = db.Scalar($"SELECT IFNULL(MIN(Id), 0) FROM {table} WHERE {where}", values);
            if (id == 0)
            {
                db.Execute($"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})", values);
                id = db.Scalar("SELECT last_insert_rowid()");
            }
            return id;
        }
    }
}
