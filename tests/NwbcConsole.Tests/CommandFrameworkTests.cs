/*
 * Drives the console through ConsoleRun.Run, which gives back the command's result and its
 * captured output, and checks the parser's rules: unknown names, missing options, quoting,
 * one-letter option forms, the help rewrite and the two exit paths. The remaining tests check the
 * fixed text of the console's own commands: the help listing, the version block and the header
 * that cls prints again.
 */
using System.Threading.Tasks;
using NwbcConsole.Commands.Implementation;
using Xunit;
using static NwbcConsole.Util.Enums;

namespace NwbcConsole.Tests
{
    /// <summary>
    /// The parser's rules and the checks every command goes through, and the console's own commands.
    /// </summary>
    public class CommandFrameworkTests
    {
        [Fact]
        public async Task UnknownCommandIsNotFound()
        {
            // The state is NotFound rather than a parsing error, so the option syntax is accepted
            // and only the lookup of the name fails.
            var (result, output) = await ConsoleRun.Run("nosuchcmd --a:1");
            Assert.Equal(CmdState.NotFound, result.State);
            Assert.Contains("\"nosuchcmd\" is not recognized", output);
        }

        [Fact]
        public async Task MissingMandatoryOptionIsIncomplete()
        {
            // Every other DEL call in these tests passes --type; with only the --silent switch the
            // command never runs and the state is Incomplete.
            var (result, output) = await ConsoleRun.Run("DEL --silent");
            Assert.Equal(CmdState.Incomplete, result.State);
            Assert.Contains("The command \"DEL\" is incomplete", output);
        }

        [Fact]
        public async Task QuotesShortFormsAndHelpRewrite()
        {
            // a quoted value keeps its spaces, a one-letter option maps to the first option starting with it
            var (quoted, quotedOut) = await ConsoleRun.Run("help --c:\"version\"");
            // --c stands for --cmd, which the next run spells out. Continue and the VERSION text
            // show that the quoted word reached help as a command name, and the absent message
            // shows help accepted it.
            Assert.Equal(CmdState.Continue, quoted.State);
            Assert.Contains("VERSION", quotedOut);
            Assert.DoesNotContain("not supported by the help utility", quotedOut);

            // text right after a closing quote is a parsing error
            var (broken, _) = await ConsoleRun.Run("help --cmd:\"version\"x");
            Assert.Equal(CmdState.ParsingError, broken.State);

            // "name --?" and "name --help" run the help of that command
            var (rewritten, rewrittenOut) = await ConsoleRun.Run("clrcache --?");
            Assert.IsType<CmdHelp>(rewritten.ExecutedCommand);
            Assert.Contains("CLRCACHE", rewrittenOut);
            // The name and the switch are both upper case here, so both match without regard to
            // case.
            var (longForm, _) = await ConsoleRun.Run("CLS --HELP");
            Assert.IsType<CmdHelp>(longForm.ExecutedCommand);
        }

        [Fact]
        public async Task ExitOptionAndExitCommandEndTheConsole()
        {
            // --exit on a complete command turns its result into Exit, the same state the exit
            // command itself returns.
            Assert.Equal(CmdState.Exit, (await ConsoleRun.Run("version --exit")).Result.State);
            Assert.Equal(CmdState.Exit, (await ConsoleRun.Run("exit")).Result.State);
        }

        [Fact]
        public async Task HelpListsEveryCommand()
        {
            var (result, output) = await ConsoleRun.Run("help");
            Assert.Equal(CmdState.Continue, result.State);
            foreach (string name in new[] { "EXIT", "HELP", "CLS", "VERSION", "CHGUSR", "CLRCACHE", "DEL", "DMP", "DBFILELOC", "IMPFAVS",
                                            "EXPFAVS", "PATHS", "SYSINFO", "CHKINST", "ARCFILES", "CLNDB", "LSCVAL", "CRSUPREP", "BAKUSRDATA" })
            {
                // Carriage returns are stripped so the check holds for either line ending. Each
                // name must start a line and be followed by a tab, so a name that only appears
                // inside another command's description does not count.
                Assert.Contains("\n" + name + "\t", output.Replace("\r", ""));
            }
        }

        [Fact]
        public async Task VersionPrintsTheBuildAttributes()
        {
            var (_, output) = await ConsoleRun.Run("version");
            Assert.Contains("NwbcConsole", output);
            Assert.Contains("8100.1.0 Final Release - 64bit", output);
            Assert.Contains("Build: 8100.1.0.0", output);
        }

        [Fact]
        public async Task ClsPrintsTheHeaderAgain()
        {
            var (result, output) = await ConsoleRun.Run("cls");
            Assert.Equal(CmdState.Continue, result.State);
            // The header carries the same version number that the version command prints.
            Assert.Contains("NwbcConsole 8100.1.0 Command Prompt", output);
        }
    }
}
