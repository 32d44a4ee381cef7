using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.processagent;
using com.sap.nw.nwbc.processagent.utils;
using com.sap.nw.nwbc.remoting.implementation;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using ConnectionType = com.sap.nw.nwbc.ConnectionType;

namespace NWBC
{
    /// <summary>
    /// The client program's start on the console: reads the command line, starts tracing, registers with the
    /// process agent, creates the runtime with its services, logs on to the chosen connection, prints the system
    /// and its navigation tree, and on an empty line logs off and ends.
    /// </summary>
    class Program
    {
        static async Task<int> Main()
        {
            // the trace level of /trace=, else the one last chosen (as the console and the agent restore it)
            LogInfrastructure.TraceLevel = TraceLevelOf(CommandLineOptions.Trace)
                ?? await Settings.FetchExternal("LastSelectedTraceLevel", TraceLevel.Off, "");
            Log.StartLogging();
            Log.Verbose("Client started: ", Environment.CommandLine);

            // under Mono the agent's channel cannot open: OpenChannel traces why and returns false
            int agentProcessId = AgentUtil.CheckIfAProcAgentIsRunning();
            if (agentProcessId < 0)
                agentProcessId = AgentUtil.StartProcessAgent(false);
            AgentClient agentClient = new AgentClient(new AgentListener());
            if (agentClient.OpenChannel(agentProcessId))
                agentClient.RegisterProcess();

            await NwbcConfiguration.Initialize();
            ConsoleServices services = new ConsoleServices();
            RuntimeServices.Connections = services;
            RuntimeServices.UiCallbacks = services;
            RuntimeServices.RuntimeContent = services;
            RuntimeServices.Nodes = services;
            NwbcConnection connection = ChooseConnection(NwbcRuntime.Instance) as NwbcConnection;
            if (connection == null)
            {
                Console.WriteLine("No connection: give /connectionname= or /connectionid= of the landscape, or /url=.");
                return 1;
            }
            services.ActiveConnection = connection;
            services.PrimaryConnection = connection;

            connection.GetLoginScreen = c => new ConsoleLogin(c);
            try
            {
                await connection.Connect(null);
            }
            catch (Exception ex) when (ex is LogonUnsuccessfulException || ex is SystemInfoUnsuccessfulException)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }

            SystemInfo systemInfo = connection.Backend.SystemInfo;
            Console.WriteLine($"System {systemInfo.Configuration.System.id}, client {systemInfo.UserInfo.Client}, user {systemInfo.UserInfo.User}, release {systemInfo.Configuration.System.release}");
            foreach (Node node in await connection.Backend.Root.GetChildren())
                await PrintTree(node, "  ");

            Console.WriteLine("An empty line logs off.");
            string line;
            while ((line = Console.ReadLine()) != null && line.Length > 0)
            {
            }

            // Shutdown sends the logoff request and saves the landscape in an async void method
            ShutdownWaiter.Run(connection.Shutdown);
            Log.Verbose("Client ended");
            return 0;
        }

        /// <summary>
        /// The connection of /url= (a temporary one), else the landscape connection of /connectionid= or
        /// /connectionname=; null when none is given or found.
        /// </summary>
        private static Connection ChooseConnection(NwbcRuntime runtime)
        {
            if (CommandLineOptions.Url.IsSet())
                return runtime.CreateTemporaryConnection(new Uri(CommandLineOptions.Url), CommandLineOptions.User,
                    CommandLineOptions.Language, CommandLineOptions.Client, ConnectionType.SapApplication);
            return runtime.Connections.FirstOrDefault(c => c.LandscapeService.GUID == CommandLineOptions.ConnectionId
                || c.Name == CommandLineOptions.ConnectionName);
        }

        private static async Task PrintTree(Node node, string indent)
        {
            Console.WriteLine(indent + node.DisplayName);
            foreach (Node child in await node.GetChildren() ?? new List<Node>())
                await PrintTree(child, indent + "  ");
        }

        /// <summary>
        /// The level of a /trace= value: a client trace level (NWBC_TRACE_LEVEL_TRACE) or a level name (Verbose);
        /// null when there is none.
        /// </summary>
        private static TraceLevel? TraceLevelOf(string value)
        {
            if (Enum.TryParse(value, true, out NwbcTraceLevelID id))
                return (TraceLevel)id;
            if (Enum.TryParse(value, true, out TraceLevel level))
                return level;
            return null;
        }

        /// <summary>
        /// Runs a method that goes on in async void code and waits until that code has ended: async void methods
        /// report their start and end to the synchronization context they start under.
        /// </summary>
        private sealed class ShutdownWaiter : SynchronizationContext
        {
            private int _running;
            private readonly ManualResetEventSlim _ended = new ManualResetEventSlim();

            public override void OperationStarted() => Interlocked.Increment(ref _running);

            public override void OperationCompleted()
            {
                if (Interlocked.Decrement(ref _running) == 0)
                    _ended.Set();
            }

            public static void Run(Action action)
            {
                ShutdownWaiter waiter = new ShutdownWaiter();
                SynchronizationContext previous = Current;
                SetSynchronizationContext(waiter);
                try
                {
                    action();
                }
                finally
                {
                    SetSynchronizationContext(previous);
                }
                waiter._ended.Wait();
            }
        }
    }
}
