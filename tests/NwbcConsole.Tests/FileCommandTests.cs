/*
 * Runs the console's file commands through ConsoleRun on files each test writes, then checks the
 * files left behind, the zips written and the CmdState returned. Reading ConsoleRun.Handler first
 * runs ConsoleRun's static constructor. That constructor points the config and data folders at
 * this run's temporary root before CfgUtil, LogInfrastructure or CacheManagerFactory hand out a
 * path. Entries lists a zip's entry names, and Write creates the folders a file needs before
 * writing it. Tests share these folders and change the process's current directory, so they depend
 * on the assembly running tests one at a time.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.trace;
using Xunit;
using static NwbcConsole.Util.Enums;

namespace NwbcConsole.Tests
{
    /// <summary>
    /// The commands on the client's folders and files, each on files the test makes.
    /// </summary>
    public class FileCommandTests
    {
        private static string[] Entries(string zip)
        {
            // Opened read-only; the names are the entries' full paths as stored, with forward
            // slashes.
            using (ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(zip))
            {
                return archive.Entries.Select(e => e.FullName).ToArray();
            }
        }

        private static string Write(string path, string text)
        {
            // Creating the folder first lets a test write into a cache or log folder that does not
            // exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public async Task ClrcacheDeletesOnlyTheFoldersOfOneType()
        {
            // Touching the handler forces ConsoleRun's static set-up before the cache paths below
            // are read; otherwise they would point at the real user folders.
            _ = ConsoleRun.Handler;
            string abap = Write(Path.Combine(CacheManagerFactory.GetCacheManager(CacheManagerType.WDA).PathToStorage, "page.html"), "x");
            string portal = Write(Path.Combine(CacheManagerFactory.GetCacheManager(CacheManagerType.PORTAL).PathToStorage, "page.html"), "x");

            // The abap type deletes the WDA cache's file and leaves the portal cache's file.
            var (result, _) = await ConsoleRun.Run("clrcache --type:abap --silent");
            Assert.Equal(CmdState.Continue, result.State);
            Assert.False(File.Exists(abap));
            Assert.True(File.Exists(portal));

            // Without --type, the portal cache is cleared as well.
            await ConsoleRun.Run("clrcache --silent");
            Assert.False(File.Exists(portal));
        }

        [Fact]
        public async Task ArcfilesWritesTheChosenFoldersIntoOneZip()
        {
            _ = ConsoleRun.Handler;
            Write(CfgUtil.UserConfigFilePath, "<Options />");
            Write(Path.Combine(LogInfrastructure.GetLogFolder(), "NWBC_4711.trc"), "trace");
            // An EDGE cache file is written to show that choosing Cache does not archive that
            // cache.
            Write(Path.Combine(CacheManagerFactory.GetCacheManager(CacheManagerType.EDGE).PathToStorage, "skip.bin"), "x");
            Write(Path.Combine(CacheManagerFactory.GetCacheManager(CacheManagerType.THEMING).PathToStorage, "theme.css"), "x");
            string zip = ConsoleRun.TempPath("arc/arcfiles.zip");

            // Several types are joined with '|' in one argument.
            var (result, _) = await ConsoleRun.Run($"arcfiles --destination:{zip} --type:Trace|Options|Cache");
            Assert.Equal(CmdState.Continue, result.State);
            string[] entries = Entries(zip);
            Assert.Contains("Traces/NWBC_4711.trc", entries);
            Assert.Contains("Options/User/NwbcOptions.xml", entries);
            // The command also writes its own log into the zip.
            Assert.Contains("arcfiles.log", entries);
            Assert.Contains(entries, e => e.StartsWith("Cache/") && e.EndsWith("theme.css"));
            Assert.DoesNotContain(entries, e => e.EndsWith("skip.bin") || e.StartsWith("Database/"));
        }

        [Fact]
        public async Task BakusrdataBacksUpRestoresAndDeletesTheUserFiles()
        {
            _ = ConsoleRun.Handler;
            string common = Write(Path.Combine(ConsoleRun.AppData, "SAP", "COMMON", "LocalLandscape.xml"), "<Landscape />");
            string keep = Write(Path.Combine(ConsoleRun.AppData, "SAP", "NWBC", "keep.txt"), "kept");
            string zip = ConsoleRun.TempPath("bak/backup.zip");

            // The backup deletes the user files afterwards, yet keep.txt named in --delete is
            // still there, while LocalLandscape.xml is gone.
            var (backup, _) = await ConsoleRun.Run($"bakusrdata --archive:{zip} --delete:keep.txt --silent");
            Assert.Equal(CmdState.Continue, backup.State);
            Assert.False(File.Exists(common));
            Assert.True(File.Exists(keep));

            var (restore, _) = await ConsoleRun.Run($"bakusrdata --archive:{zip} --restore --silent");
            Assert.Equal(CmdState.Continue, restore.State);
            // Restoring from the same zip brings back the deleted file with its content.
            Assert.Equal("<Landscape />", File.ReadAllText(common));

            // a file that cannot be read leaves the backup incomplete, and then nothing is deleted
            using (File.Open(keep, FileMode.Open, FileAccess.Read, FileShare.None))
                await ConsoleRun.Run($"bakusrdata --archive:{zip} --delete --silent");
            // The landscape file is still there, so the incomplete backup deleted nothing.
            Assert.True(File.Exists(common));
        }

        [Fact]
        public async Task PathsAndSysinfoShowThisMachine()
        {
            var (_, paths) = await ConsoleRun.Run("paths");
            Assert.Contains(LogInfrastructure.GetLogFolder(), paths);
            // Each folder the client uses appears in the paths output under this run's root.
            Assert.Contains(CacheManagerFactory.CacheLocation, paths);
            Assert.Contains(CfgUtil.UserConfigFilePath, paths);

            var (sysinfo, output) = await ConsoleRun.Run("sysinfo");
            Assert.Equal(CmdState.Continue, sysinfo.State);
            Assert.Contains(Environment.MachineName, output);
            Assert.Contains(Environment.ProcessorCount.ToString(), output);
        }

        [Fact]
        public async Task ChkinstCountsTheSetupLogMessagesAndZipsTheLogs()
        {
            _ = ConsoleRun.Handler;
            // Under Mono the Program Files folder is empty, so the setup logs are looked for in the relative folder
            // "SAP\SapSetup\Logs", one name on Linux, whose files are opened as "SAP/SapSetup/Logs/..." under MONO_IOMAP.
            Directory.SetCurrentDirectory(ConsoleRun.Root);
            string logs = Path.Combine(ConsoleRun.Root, "SAP", "SapSetup", "Logs");
            // One line is marked as a warning and one as an error, with an indented detail line
            // after it; the output must show both the error and its detail.
            Write(Path.Combine(logs, "NwSapSetup_1.log"), "start /product:NWBC810\n1W warning one\n1E error one\n  detail of the error\nend\n");
            // The link is created only when no entry of that backslash name exists yet in the
            // current directory.
            if (!Directory.Exists(@"SAP\SapSetup\Logs"))
            {
                Mono.Unix.UnixFileSystemInfo.GetFileSystemEntry(logs).CreateSymbolicLink(@"SAP\SapSetup\Logs");
            }
            string zip = ConsoleRun.TempPath("chk/chkinst.zip");

            var (result, output) = await ConsoleRun.Run($"chkinst --out:{zip}");
            Assert.Equal(CmdState.Continue, result.State);
            Assert.Contains("error one", output);
            Assert.Contains("detail of the error", output);
            string[] entries = Entries(zip);
            Assert.Contains("ChkInst.log", entries);
            // The setup log is archived under LOGs, beside the command's own log.
            Assert.Contains("LOGs/NwSapSetup_1.log", entries);
        }

        [Fact]
        public async Task ChkinstWithoutSetupLogsReportsTheOtherChecksAndZipsThem()
        {
            // A fresh, empty current directory holds no relative setup log folder, so that check
            // reports it as missing.
            Directory.SetCurrentDirectory(Directory.CreateDirectory(ConsoleRun.TempPath("nologs")).FullName);
            string zip = ConsoleRun.TempPath("chk/nologs.zip");

            var (_, output) = await ConsoleRun.Run($"chkinst --out:{zip}");
            Assert.Contains("No installed Microsoft Edge WebView2 Runtime found!", output);
            Assert.Contains(@"No setup log folder found: SAP\SapSetup\Logs", output);
            // With no setup logs, the zip holds only the command's own log.
            Assert.Equal(new[] { "ChkInst.log" }, Entries(zip));
            // an archive path below a file cannot be written
            var (failed, _) = await ConsoleRun.Run($"chkinst --out:{zip}/inner.zip");
            // The earlier zip is now a file, so no folder can be made for a path below it, and the
            // command ends with CmdState.Exception.
            Assert.Equal(CmdState.Exception, failed.State);
        }

        [Fact]
        public async Task LscvalReportsTheErrorsOfTheLandscapeFile()
        {
            _ = ConsoleRun.Handler;
            // The validation report is zipped below the local application data path, where the
            // test reads it back.
            string zip = Path.Combine(CfgUtil.GetSapLocalAppDataPath(), "LandscapeValidation", "LandscapeValidation.zip");
            // Two Service elements share id 1, so validation must fail and name the lines of that
            // id.
            Write(await CfgUtil.GetLandscapeLocalFilePath(), "<Landscape><Service id=\"1\"/><Service id=\"1\"/></Landscape>");
            var (invalid, _) = await ConsoleRun.Run("lscval --silent");
            Assert.NotEqual(CmdState.Continue, invalid.State);
            using (ZipArchive archive = System.IO.Compression.ZipFile.OpenRead(zip))
            using (var reader = new StreamReader(archive.GetEntry("LandscapeValidation.txt").Open()))
            {
                Assert.Contains("id 1 occurs on lines", reader.ReadToEnd());
            }

            // With ids 1 and 2, the same command returns Continue.
            Write(await CfgUtil.GetLandscapeLocalFilePath(), "<Landscape><Service id=\"1\"/><Service id=\"2\"/></Landscape>");
            var (valid, _) = await ConsoleRun.Run("lscval --silent");
            Assert.Equal(CmdState.Continue, valid.State);
        }

        [Fact]
        public async Task CrsuprepClearsOtherTracesStartsTheClientAndRestoresTheTraceLevel()
        {
            _ = ConsoleRun.Handler;
            // A trace file with a different number in its name is written so the test can check
            // that the command removes it.
            string foreign = Write(Path.Combine(LogInfrastructure.GetLogFolder(), "NWBC_99999.trc"), "old");
            // The stored level decides the trace switch on the printed command line.
            await Settings.StoreExternal("LastSelectedTraceLevel", NwbcTraceLevelID.NWBC_TRACE_LEVEL_TRACE.ToString());

            var (result, output) = await ConsoleRun.Run("crsuprep --sync");
            Assert.False(File.Exists(foreign));
            // The printed command line carries the stored level, the optional traces and the sync
            // switch requested by --sync.
            Assert.Contains("NWBC.exe /trace=NWBC_TRACE_LEVEL_TRACE /optionaltrace=http,sqlite /synctrace", output);
            // the client program is not in this build, so its start fails here
            Assert.Equal(CmdState.Error, result.State);
            // After the run, the stored setting reads back as TraceLevel.Verbose.
            Assert.Equal(System.Diagnostics.TraceLevel.Verbose, await Settings.FetchExternal("LastSelectedTraceLevel", System.Diagnostics.TraceLevel.Off));
        }
    }
}
