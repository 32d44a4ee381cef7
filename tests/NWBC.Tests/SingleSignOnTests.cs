using System.IO;
using Xunit;

namespace NWBC.Tests
{
    /// <summary>
    /// A connection with single sign-on: before the logon the runtime runs the sign-in program of the secure login
    /// client (the stand-in bin/sbus.exe), found through the machine's registry, when its version is recent enough.
    /// </summary>
    public class SingleSignOnTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer _server;

        public SingleSignOnTests(StandInServer server)
        {
            _server = server;
        }

        [Theory]
        [InlineData("22.12.32780.0", true)]
        [InlineData("7.1.10190.0", false)]
        public void TheSignInProgramRunsBeforeTheLogon(string version, bool runs)
        {
            string home = Programs.NewHome(_server.Port);
            string landscape = Path.Combine(home, "config", "SAP", "COMMON", "LocalLandscape.xml");
            File.WriteAllText(landscape, File.ReadAllText(landscape).Replace(" url=", " securelogin=\"1\" url="));
            string registry = Path.Combine(home, "registry");
            string key = Path.Combine(registry, "LocalMachine", "software", "sap", "securelogin");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"InstallPath\" type=\"string\">" + Programs.Root
                + "</value><value name=\"CurrentVersion\" type=\"string\">" + version + "</value></values>");

            var (exitCode, output) = Programs.Run("NWBC.exe", "/connectionname=NWB", home, "secret\n\n", registry);

            Assert.Equal(0, exitCode);
            int signIn = output.IndexOf("Secure login: ");
            Assert.Equal(runs, signIn >= 0);
            Assert.True(signIn < output.IndexOf("Password of DEVELOPER on NWB"));
            Assert.Contains("System NWB, client 100, user DEVELOPER", output);
        }
    }
}
