using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.node;
using com.sap.nw.nwbc.model.runtime;
using com.sap.nw.nwbc.nwbcruntime.backend;
using com.sap.nw.nwbc.nwbcruntime.core;
using com.sap.nw.nwbc.nwbcruntime.search;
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
    /// and its navigation tree, searches each typed line for transactions and applications, and on an empty line
    /// logs off and ends.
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
            // /optionaltrace= switches the optional traces on in the user's options (CRSUPREP switches them off again)
            string optionalTrace = CommandLineOptions.OptionalTrace?.ToLowerInvariant() ?? "";
            if (optionalTrace.Contains("http"))
                CfgSingleProperty.Set(CfgEnums.HTTP_TRACE_ENABLED, true);
            if (optionalTrace.Contains("sqlite"))
                CfgSingleProperty.Set(CfgEnums.SQLITE_TRACE_ENABLED, true);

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

            connection.GetLoginScreen = c => new ConsoleLogin(c, ConsoleLogin.ReadPassword);
            try
            {
                await connection.Connect(null);
            }
            catch (Exception ex) when (ex is LogonUnsuccessfulException || ex is SystemInfoUnsuccessfulException)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }

            Console.WriteLine($"System {connection.SystemId}, client {connection.Client}, user {connection.User}, release {connection.Backend.SystemInfo.Configuration.System.release}");
            foreach (Node node in await connection.Backend.Root.GetChildren())
                await PrintTree(node, "  ");

            // the runtime's transaction search serves backend application servers only (as TransactionWebservice)
            bool searches = connection.Type == ConnectionType.ABAP_WEBSERVICE;
            Console.WriteLine(searches ? "Type a text to search transactions and applications; an empty line logs off." : "An empty line logs off.");
            TransactionSearchProvider search = new TransactionSearchProvider(connection);
            SessionId searchSession = new SessionId();
            string line;
            while ((line = Console.ReadLine()) != null && line.Length > 0)
                if (searches)
                    await PrintMatches(search, line, searchSession);

            // Shutdown sends the logoff request and saves the landscape in an async void method
            ShutdownWaiter.Run(connection.Shutdown);
            Log.Verbose("Client ended");
            return 0;
        }

        /// <summary>
        /// The connection of /url= (a temporary one, of the kind /type= names: abap or r3 a backend server,
        /// portal or portal_suite a portal server, else the kind its URL tells), else the landscape connection of
        /// /connectionid= or /connectionname=; null when none is given or found.
        /// </summary>
        private static Connection ChooseConnection(NwbcRuntime runtime)
        {
            string type = CommandLineOptions.Type?.ToLowerInvariant();
            if (CommandLineOptions.Url.IsSet())
                return runtime.CreateTemporaryConnection(new Uri(CommandLineOptions.Url), CommandLineOptions.User,
                    CommandLineOptions.Language, CommandLineOptions.Client,
                    type == "abap" || type == "r3" ? ConnectionType.SapApplication
                    : type == "portal" || type == "portal_suite" ? ConnectionType.PortalSuite : ConnectionType.Unknown);
            return runtime.Connections.FirstOrDefault(c => c.LandscapeService.GUID == CommandLineOptions.ConnectionId
                || c.Name == CommandLineOptions.ConnectionName);
        }

        /// <summary>
        /// Searches <paramref name="text"/> with the services of <paramref name="search"/> and prints each match
        /// with the URL its navigation from <paramref name="session"/> resolves to. Matches that a service ranks
        /// itself keep its order; the others are ranked by how their names match the text.
        /// </summary>
        private static async Task PrintMatches(SearchProvider search, string text, SessionId session)
        {
            SortedMatches matches = new SortedMatches();
            string[] queries = Match.SplitCamelCasedQueryToLowerCasedSubqueries(text);
            foreach (TypeAheadSearchService service in search.Services)
            {
                int ranked = matches.Count;
                List<SearchItem> items = await service.GetSearchItems(search, text, matches, CancellationToken.None);
                if (matches.Count > ranked)
                    continue;
                foreach (Node node in items.ToNodes(search.Connection))
                {
                    Match match = Match.TryMatch(search.SortPriority, 0, node, queries);
                    if (match == null)
                        continue;
                    match.SearchProvider = search;
                    matches.Add(match);
                }
            }
            AbstractBackend backend = (AbstractBackend)search.Connection.Backend;
            foreach (Match match in matches)
            {
                NavigationContext resolved = await backend.Resolve(new NavigationContext(match.Node) { CallingSessionId = session });
                Console.WriteLine("  " + match.Node.DisplayName + ": " + (resolved?.Node ?? match.Node).Url);
            }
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
