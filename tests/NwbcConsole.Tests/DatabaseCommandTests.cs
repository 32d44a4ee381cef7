/*
 * Runs the database commands against records that TestData.Seed writes, then checks the rows with
 * TestData.Count, which takes a table and an optional SQL condition. By the counts asserted, the
 * seed holds four visits, four tabs, two favourites and two users, alice and bob. Output files go
 * under ConsoleRun.TempPath. Several tests run commands one after another, and each later step
 * sees the rows the earlier step left.
 */
using System.IO;
using System.Threading.Tasks;
using com.sap.nw.nwbc.util.sqlite;
using Xunit;
using static NwbcConsole.Util.Enums;

namespace NwbcConsole.Tests
{
    /// <summary>
    /// The commands on the local database, each on records the test makes.
    /// </summary>
    public class DatabaseCommandTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test method, so this runs before each test and
        /// every test starts from what Seed writes, whatever an earlier test deleted or renamed.
        /// </summary>
        public DatabaseCommandTests()
        {
            TestData.Seed();
        }

        [Fact]
        public async Task DmpListsTheVisitsOfOneUserAsCsv()
        {
            string csv = ConsoleRun.TempPath("history.csv");
            // The user filter keeps alice's visits from /0 through /100 and drops every row that
            // mentions bob.
            var (result, _) = await ConsoleRun.Run($"dmp --type:History --user:alice --out:{csv}");
            Assert.Equal(CmdState.Continue, result.State);
            string text = File.ReadAllText(csv);
            Assert.Contains("https://alice.example/0", text);
            Assert.Contains("https://alice.example/100", text);
            Assert.DoesNotContain("bob", text);
        }

        [Fact]
        public async Task DmpFiltersByConnectionAndReportsAnUnknownUser()
        {
            string csv = ConsoleRun.TempPath("tabs.csv");
            // --connection selects by connection name: SYS_bob keeps bob's tabs and none of
            // alice's.
            await ConsoleRun.Run($"dmp --type:Tabs --connection:SYS_bob --out:{csv}");
            string text = File.ReadAllText(csv);
            Assert.Contains("https://bob.example/0", text);
            Assert.DoesNotContain("alice", text);

            // a user name that matches no record gives no user filter
            var (_, unknown) = await ConsoleRun.Run($"dmp --type:Favorites --user:nobody --out:{csv}");
            // The command still completes and writes the file. Without a user filter the export
            // holds every user's favourites, so alice's first URL appears in it.
            Assert.Contains("No user record for name nobody found.", unknown);
            Assert.Contains("https://alice.example/0", File.ReadAllText(csv));
        }

        [Fact]
        public async Task ClndbRemovesOnlyOlderRecords()
        {
            // With a retention of 30, two of the four seeded visits go, among them the one ending
            // in /100. Favourites and users keep their full counts.
            var (result, output) = await ConsoleRun.Run("clndb --retention:30 --silent");
            Assert.Equal(CmdState.Continue, result.State);
            Assert.Equal(2, TestData.Count("Visits"));
            Assert.Equal(0, TestData.Count("Visits", "Url LIKE '%/100'"));
            Assert.Equal(2, TestData.Count("Favorites"));
            Assert.Equal(2, TestData.Count("Users"));
        }

        [Fact]
        public async Task ChgusrRenamesAUserAndRejectsAnUnknownOne()
        {
            var (renamed, _) = await ConsoleRun.Run("chgusr --old:alice --new:carol --silent");
            Assert.Equal(CmdState.Continue, renamed.State);
            // After the rename exactly one row is named carol and none alice, so the name is
            // changed in place rather than copied.
            Assert.Equal(1, TestData.Count("Users", "Name = 'carol'"));
            Assert.Equal(0, TestData.Count("Users", "Name = 'alice'"));

            // An unknown old name makes the command fail without creating a user under the new
            // name.
            var (missing, _) = await ConsoleRun.Run("chgusr --old:nobody --new:x --silent");
            Assert.NotEqual(CmdState.Continue, missing.State);
            Assert.Equal(0, TestData.Count("Users", "Name = 'x'"));
        }

        [Fact]
        public async Task DelRemovesOneKindAndTestModeChangesNothing()
        {
            // --#test prints the planned step, here DeleteDatabase, without running it; the visit
            // count of four confirms that nothing changed.
            var (test, testOutput) = await ConsoleRun.Run("del --type:Database --silent --#test");
            Assert.Contains("DeleteDatabase", testOutput);
            Assert.Equal(4, TestData.Count("Visits"));

            // Deleting History empties Visits but leaves all four tabs, so each type works only on
            // its own table.
            var (history, _) = await ConsoleRun.Run("del --type:History --silent");
            Assert.Equal(CmdState.Continue, history.State);
            Assert.Equal(0, TestData.Count("Visits"));
            Assert.Equal(4, TestData.Count("Tabs"));

            var (tabs, _) = await ConsoleRun.Run("del --type:Tabs --silent");
            // Only pinned rows are checked here, so the result for unpinned tabs is not asserted.
            Assert.Equal(0, TestData.Count("Tabs", "Pinned = 1"));

            var (all, _) = await ConsoleRun.Run("del --type:All --silent");
            Assert.Equal(0, TestData.Count("Favorites") + TestData.Count("Settings") + TestData.Count("Users"));
            // All empties favourites, settings and users, but the database file itself stays in
            // place.
            Assert.True(File.Exists(SqliteWrapper.DatabaseFilePath));

            var (unknown, _) = await ConsoleRun.Run("del --type:Nothing --silent");
            // A type name outside the known set is refused rather than ignored.
            Assert.NotEqual(CmdState.Continue, unknown.State);
        }

        [Fact]
        public async Task ExpfavsThenImpfavsRoundTripsTheFavourites()
        {
            string zip = ConsoleRun.TempPath("favs/expfavs.zip");
            var (exported, _) = await ConsoleRun.Run($"expfavs --destination:{zip}");
            Assert.Equal(CmdState.Continue, exported.State);
            Assert.True(File.Exists(zip));

            // The favourites are deleted between export and import, so the two rows counted
            // afterwards can only come from the archive.
            await ConsoleRun.Run("del --type:Favorites --silent");
            Assert.Equal(0, TestData.Count("Favorites"));

            // ALICE finds the seeded alice, so the user name is matched without regard to case.
            // The two restored favourites carry no URL of bob's.
            var (imported, _) = await ConsoleRun.Run($"impfavs --archive:{zip} --user:ALICE --silent");
            Assert.Equal(CmdState.Continue, imported.State);
            Assert.Equal(2, TestData.Count("Favorites"));
            Assert.Equal(0, TestData.Count("Favorites", "Url LIKE '%bob%'"));

            var (unknownUser, _) = await ConsoleRun.Run($"impfavs --archive:{zip} --user:nobody --silent");
            // An unknown target user makes the import fail.
            Assert.NotEqual(CmdState.Continue, unknownUser.State);
        }

        [Fact]
        public async Task DbfilelocMovesTheDatabaseThatPathsShows()
        {
            string folder = ConsoleRun.TempPath("otherdb");
            // The try/finally resets the location even when an assertion fails. Otherwise the
            // changed SqliteWrapper.DatabaseFilePath would carry over to later tests.
            try
            {
                var (set, _) = await ConsoleRun.Run($"dbfileloc --path:{folder} --silent");
                Assert.Equal(CmdState.Continue, set.State);
                // The file keeps its name _dbName and only its folder changes, and paths reports
                // that same full path.
                Assert.Equal(Path.Combine(folder, SqliteWrapper._dbName), SqliteWrapper.DatabaseFilePath);
                var (_, paths) = await ConsoleRun.Run("paths");
                Assert.Contains(Path.Combine(folder, SqliteWrapper._dbName), paths);
            }
            finally
            {
                await ConsoleRun.Run("dbfileloc --reset --silent");
            }
            // After --reset the database path no longer lies in the temporary folder.
            Assert.DoesNotContain(folder, SqliteWrapper.DatabaseFilePath);
        }
    }
}
