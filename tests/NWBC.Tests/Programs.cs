using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NWBC.Tests
{
    /// <summary>
    /// Runs the programs of the build's bin/ folder as child processes, each on fresh user folders made for the
    /// run (never the real ones).
    /// </summary>
    public static class Programs
    {
        /// <summary>The root of the repository.</summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Programs).Assembly.Location), "..", "..", ".."));

        /// <summary>
        /// Starts bin/<paramref name="exe"/> with <paramref name="arguments"/>; HOME and the XDG folders point at
        /// <paramref name="home"/>, the machine's registry is the one in the folder <paramref name="registry"/>.
        /// </summary>
        public static Process Start(string exe, string arguments, string home, string registry = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(Root, "bin", exe), arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["HOME"] = home;
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
            if (registry != null)
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            return Process.Start(info);
        }

        /// <summary>
        /// Runs bin/<paramref name="exe"/> to its end with <paramref name="input"/> typed in (as <see cref="Start"/>);
        /// returns its exit code and output. One that does not end within two minutes is ended and fails the test.
        /// </summary>
        public static (int ExitCode, string Output) Run(string exe, string arguments, string home, string input, string registry = null)
        {
            using (Process process = Start(exe, arguments, home, registry))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                bool ended = process.WaitForExit(120000);
                if (!ended)
                    process.Kill();
                Assert.True(ended, exe + " did not end");
                return (process.ExitCode, output.Result);
            }
        }

        /// <summary>
        /// A new folder with the stand-in's data (stubs/backend), the file <paramref name="file"/> changed by
        /// <paramref name="edit"/>.
        /// </summary>
        public static string DataCopy(string file, Func<string, string> edit)
        {
            string folder = Path.Combine(Path.GetTempPath(), "nwbc-data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string data in Directory.GetFiles(Path.Combine(Root, "stubs", "backend"), "*.xml"))
                File.Copy(data, Path.Combine(folder, Path.GetFileName(data)));
            File.WriteAllText(Path.Combine(folder, file), edit(File.ReadAllText(Path.Combine(folder, file))));
            return folder;
        }

        /// <summary>
        /// New user folders for one run: with <paramref name="port"/>, the local landscape is the shipped one,
        /// pointed at the stand-in server on that port.
        /// </summary>
        public static string NewHome(int? port = null)
        {
            string home = Path.Combine(Path.GetTempPath(), "nwbc-tests-" + Guid.NewGuid().ToString("N"));
            string landscape = Path.Combine(home, "config", "SAP", "COMMON", "LocalLandscape.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(landscape));
            if (port != null)
                File.WriteAllText(landscape, File.ReadAllText(Path.Combine(Root, "stubs", "backend", "LocalLandscape.xml")).Replace(":8000/", ":" + port + "/"));
            return home;
        }
    }

    /// <summary>
    /// The backend stand-in (bin/BackendServer.exe with the data of stubs/backend, or of another folder) on a free
    /// port of 127.0.0.1.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _log = new StringBuilder();

        public StandInServer() : this(Path.Combine(Programs.Root, "stubs", "backend"))
        {
        }

        internal StandInServer(string dataFolder)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _process = Programs.Start("BackendServer.exe", Port + " \"" + dataFolder + "\"", Programs.NewHome());
            _process.OutputDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            Assert.True(WaitFor("listening"), "The backend stand-in did not start");
        }

        public int Port { get; }

        /// <summary>The scheme, host and port of the stand-in.</summary>
        public string Host => "http://127.0.0.1:" + Port;

        /// <summary>
        /// Waits until the server has written <paramref name="text"/> (one line per request); false when it does
        /// not within 20 seconds.
        /// </summary>
        public bool WaitFor(string text)
        {
            for (int i = 0; i < 200; i++)
            {
                lock (_log)
                {
                    if (_log.ToString().Contains(text))
                        return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }
}
